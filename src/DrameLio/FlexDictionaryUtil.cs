/*
 * Lazily attaches a string-keyed table to a host and converts it to and from a binary form in
 * which a converter swaps names for integer keys. Reading expects an Int32 count followed by that
 * many Int32-key/Double-value pairs.
 */
using Hi.Common;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using MathNet.Numerics.LinearAlgebra.Complex;

namespace DrameLio
{
    public static partial class FlexDictionaryUtil
    {
        /// <summary>
        /// Returns the host's flex dictionary, creating it first when it is missing.
        /// </summary>
        /// <param name="src">The dictionary host.</param>
        /// <returns>The host's flex dictionary.</returns>
        public static Dictionary<string, T> CallFlexDictionary<T>(this IFlexDictionaryHost<T> src)
        {
            // The new table is stored on the host, so later calls return that same instance.
            if (src.FlexDictionary == null)
            {
                src.FlexDictionary = new Dictionary<string, T>();
            }
            return src.FlexDictionary;
        }

        public static byte[] GetFlexDictionaryBytes<T>(this IFlexDictionaryHost<T> src, IntegerKeyDictionaryConverter<T> converter)
        {
            return BinIoUtil.GetBytesWithWriter((c) =>
            {
                WriteFlexDictionary<T>(src, c, converter);
            });
        }


        public static Dictionary<string, double> ReadFlexDictionary(BinaryReader reader, IntegerKeyDictionaryConverter<double> converter)
        {
            var count = reader.ReadInt32();
            // ToDictionary runs the key selector before the element selector for each item, so
            // each key is read before its value; duplicate keys throw, and a negative count makes
            // Enumerable.Range throw.
            var rawDictionary = Enumerable.Range(0, count).ToDictionary(_ => reader.ReadInt32(), _ => reader.ReadDouble());
            // The converter maps the integer keys back to names.
            return converter.GetRestoredDictionary(rawDictionary);
        }
    }
}
