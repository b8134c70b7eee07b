using System;
using System.IO;

namespace DrameLio
{
    public static partial class FlexDictionaryUtil
    {
        /// <summary>
        /// Writes the host's flex dictionary as <see cref="ReadFlexDictionary"/> reads it: an Int32 count,
        /// then Int32-key/Double-value pairs, the keys from <paramref name="converter"/>.
        /// </summary>
        public static void WriteFlexDictionary<T>(IFlexDictionaryHost<T> src, BinaryWriter writer, IntegerKeyDictionaryConverter<T> converter)
        {
            var dictionary = src.CallFlexDictionary();
            writer.Write(dictionary.Count);
            foreach (var item in dictionary)
            {
                writer.Write(converter.GetIntegerKey(item.Key));
                writer.Write(Convert.ToDouble(item.Value, System.Globalization.CultureInfo.InvariantCulture));
            }
        }
    }
}
