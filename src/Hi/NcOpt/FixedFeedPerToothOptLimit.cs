/*
 * Holds fixed minimum and maximum feed per tooth values that need no cutter or unit conversion.
 * They load from and save to XML under the property names, can be copied with Duplicate, and are
 * returned unchanged by the getter methods.
 */
using App.Localization;
using Hi.Common;
using Hi.Common.Messages;
using Hi.Common.XmlUtils;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Linq;

namespace Hi.NcOpt
{
    /// <summary>
    /// Fixed minimum and maximum feed per tooth limit.
    /// </summary>
    public class FixedFeedPerToothOptLimit : IFeedPerToothOptLimit, IMakeXmlSource, IDuplicate, IToXElement
    {
        public static void Reg(XFactory
                factory = null)
        {
            if (factory == null)
            {
                factory = XFactory.Default;
            }

            // Both names build the limit from the XML element and base directory.
            factory.Generators.TryAdd(XName, (d, e, f, g, h) => new FixedFeedPerToothOptLimit(d, e));
            factory.Generators.TryAdd(StringTable.GetString2432(), (d, e, f, g, h) => new FixedFeedPerToothOptLimit(d, e));
        }

        public static string XName { get { return "FixedFeedPerToothOptLimit"; } }

        /// <summary>
        /// Element names come from nameof, so renaming these properties changes the XML format and
        /// stops older files from loading.
        /// </summary>
        public FixedFeedPerToothOptLimit(XElement element, string baseDirectory)
        {
            MinFeedPerTooth_mm = XmlConvert.ToDouble(element.Element(nameof(MinFeedPerTooth_mm)).Value);
            MaxFeedPerTooth_mm = XmlConvert.ToDouble(element.Element(nameof(MaxFeedPerTooth_mm)).Value);
        }

        public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
        {
            return ToXElement();
        }
        public XElement ToXElement()
        {
            return new XElement(XName,
                new XElement(nameof(MinFeedPerTooth_mm), MinFeedPerTooth_mm),
                new XElement(nameof(MaxFeedPerTooth_mm), MaxFeedPerTooth_mm)
            );
        }


        public object Duplicate(params object[] res)
        {
            // Copies both backing fields; res is not read.
            return new FixedFeedPerToothOptLimit
            {
                minFeedPerTooth_mm = this.MinFeedPerTooth_mm,
                maxFeedPerTooth_mm = this.MaxFeedPerTooth_mm
            };
        }

        public FixedFeedPerToothOptLimit()
        {
        }

        /// <summary>
        /// A new limit built without XML has a minimum of 0 and a maximum of 999.
        /// </summary>
        private double minFeedPerTooth_mm;
        public double MinFeedPerTooth_mm { get => minFeedPerTooth_mm; set => minFeedPerTooth_mm = value; }

        private double maxFeedPerTooth_mm = 999;
        public double MaxFeedPerTooth_mm { get => maxFeedPerTooth_mm; set => maxFeedPerTooth_mm = value; }

        /// <summary>
        /// Unlike the per-cycle limit, the stored value is already per tooth and is returned as is.
        /// </summary>
        public double GetMinFeedPerTooth_mm()
        {
            return MinFeedPerTooth_mm;
        }

        public double GetMaxFeedPerTooth_mm()
        {
            return MaxFeedPerTooth_mm;
        }

        public override string ToString()
        {
            // Builds a one-line text from the class name and both limits, joined by localized
            // texts from StringTable.
            return $"{XName}{StringTable.GetString2434()}{MinFeedPerTooth_mm}{StringTable.CachedText96()}{MaxFeedPerTooth_mm}{StringTable.CachedText136()}";
        }
    }

}
