/*
 * Holds the CSV column names for time, three forces, three moments and three accelerations,
 * starting from the ForceAccelShot defaults and saved to and loaded from an XML element named by
 * XName. The XML constructor and MakeXmlSource share ten child element names, so a written element
 * reads back to the same tags. NewTagsSource pairs each current tag with its default list in a
 * fixed order, and the custom-tag queries all judge tags through that pairing.
 */
using System.Linq;
using System.Collections.Generic;
using Hi.Common;

namespace Hi.Mapping
{
    public class MapSeriesCsvConfig : Hi.Common.XmlUtils.IMakeXmlSource
    {
        /// <summary>该类对应的XML元素的标签</summary>
        public static string XName => "CsvConfig";

        /// <summary>从XML元素构造该对象</summary>
        public MapSeriesCsvConfig(System.Xml.Linq.XElement src)
        {
            // Defaults are assigned before the null check, so a null source still yields a full
            // default configuration.
            TimeTag = Hi.Vibrations.ForceAccelShot.TimeTags[0];
            FxTag = Hi.Vibrations.ForceAccelShot.FxTags[0];
            FyTag = Hi.Vibrations.ForceAccelShot.FyTags[0];
            FzTag = Hi.Vibrations.ForceAccelShot.FzTags[0];
            MxTag = Hi.Vibrations.ForceAccelShot.MxTags[0];
            MyTag = Hi.Vibrations.ForceAccelShot.MyTags[0];
            MzTag = Hi.Vibrations.ForceAccelShot.MzTags[0];
            AxTag = Hi.Vibrations.ForceAccelShot.AxTag;
            AyTag = Hi.Vibrations.ForceAccelShot.AyTag;
            AzTag = Hi.Vibrations.ForceAccelShot.AzTag;
            if (src is null) return;
            // Each ?. chain skips an absent child element and leaves its default, but an element
            // that is present and empty yields an empty Value, which IsCustomTag later treats as
            // not custom.
            src.Element("Time")?.Value?.SelfInvoke(v => TimeTag = v);
            src.Element("Fx")?.Value?.SelfInvoke(v => FxTag = v);
            src.Element("Fy")?.Value?.SelfInvoke(v => FyTag = v);
            src.Element("Fz")?.Value?.SelfInvoke(v => FzTag = v);
            src.Element("Mx")?.Value?.SelfInvoke(v => MxTag = v);
            src.Element("My")?.Value?.SelfInvoke(v => MyTag = v);
            src.Element("Mz")?.Value?.SelfInvoke(v => MzTag = v);
            src.Element("Ax")?.Value?.SelfInvoke(v => AxTag = v);
            src.Element("Ay")?.Value?.SelfInvoke(v => AyTag = v);
            src.Element("Az")?.Value?.SelfInvoke(v => AzTag = v);
        }

        /// <summary>
        /// The child element names must match those read in the XML constructor for the tags to
        /// survive a save and reload.
        /// </summary>
        public System.Xml.Linq.XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
            => new System.Xml.Linq.XElement(XName,
                new System.Xml.Linq.XElement("Time", TimeTag),
                new System.Xml.Linq.XElement("Fx", FxTag),
                new System.Xml.Linq.XElement("Fy", FyTag),
                new System.Xml.Linq.XElement("Fz", FzTag),
                new System.Xml.Linq.XElement("Mx", MxTag),
                new System.Xml.Linq.XElement("My", MyTag),
                new System.Xml.Linq.XElement("Mz", MzTag),
                new System.Xml.Linq.XElement("Ax", AxTag),
                new System.Xml.Linq.XElement("Ay", AyTag),
                new System.Xml.Linq.XElement("Az", AzTag)
            );

        /// <summary>
        /// These initializers give the parameterless constructor the same defaults that the XML
        /// constructor sets.
        /// </summary>
        private string _timeTag = Hi.Vibrations.ForceAccelShot.TimeTags[0];
        private string _fxTag = Hi.Vibrations.ForceAccelShot.FxTags[0];
        private string _fyTag = Hi.Vibrations.ForceAccelShot.FyTags[0];
        private string _fzTag = Hi.Vibrations.ForceAccelShot.FzTags[0];
        private string _mxTag = Hi.Vibrations.ForceAccelShot.MxTags[0];
        private string _myTag = Hi.Vibrations.ForceAccelShot.MyTags[0];
        private string _mzTag = Hi.Vibrations.ForceAccelShot.MzTags[0];
        private string _axTag = Hi.Vibrations.ForceAccelShot.AxTag;
        private string _ayTag = Hi.Vibrations.ForceAccelShot.AyTag;
        private string _azTag = Hi.Vibrations.ForceAccelShot.AzTag;

        public MapSeriesCsvConfig() { }

        /// <summary>
        /// MemberwiseClone copies all ten string references, and strings are immutable, so setting
        /// a tag on the clone leaves the original unchanged.
        /// </summary>
        public MapSeriesCsvConfig Clone() => (MapSeriesCsvConfig)MemberwiseClone();

        public string TimeTag
        {
            get { return _timeTag; }
            set { _timeTag = value; }
        }
        public string FxTag
        {
            get { return _fxTag; }
            set { _fxTag = value; }
        }
        public string FyTag
        {
            get { return _fyTag; }
            set { _fyTag = value; }
        }
        public string FzTag
        {
            get { return _fzTag; }
            set { _fzTag = value; }
        }
        public string MxTag
        {
            get { return _mxTag; }
            set { _mxTag = value; }
        }
        public string MyTag
        {
            get { return _myTag; }
            set { _myTag = value; }
        }
        public string MzTag
        {
            get { return _mzTag; }
            set { _mzTag = value; }
        }
        public string AxTag
        {
            get { return _axTag; }
            set { _axTag = value; }
        }
        public string AyTag
        {
            get { return _ayTag; }
            set { _ayTag = value; }
        }
        public string AzTag
        {
            get { return _azTag; }
            set { _azTag = value; }
        }

        /// <summary>
        /// The list is rebuilt on every access, so it reflects the current tag values. The order
        /// Time, Fx through Az fixes each tag's slot in JoinTags. The single acceleration defaults
        /// are wrapped in one-element arrays so that every entry can go through IsCustomTag.
        /// </summary>
        private IEnumerable<(string current, string[] defaults)> NewTagsSource
            => [
                (TimeTag, Hi.Vibrations.ForceAccelShot.TimeTags),
                (FxTag, Hi.Vibrations.ForceAccelShot.FxTags),
                (FyTag, Hi.Vibrations.ForceAccelShot.FyTags),
                (FzTag, Hi.Vibrations.ForceAccelShot.FzTags),
                (MxTag, Hi.Vibrations.ForceAccelShot.MxTags),
                (MyTag, Hi.Vibrations.ForceAccelShot.MyTags),
                (MzTag, Hi.Vibrations.ForceAccelShot.MzTags),
                (AxTag, [Hi.Vibrations.ForceAccelShot.AxTag]),
                (AyTag, [Hi.Vibrations.ForceAccelShot.AyTag]),
                (AzTag, [Hi.Vibrations.ForceAccelShot.AzTag])
            ];

        /// <summary>
        /// A tag is custom only when it is non-blank and differs from the first default, so a value
        /// equal to a later alias in defaults still counts as custom. defaults must hold at least
        /// one entry.
        /// </summary>
        private static bool IsCustomTag(string current, string[] defaults)
            => !string.IsNullOrWhiteSpace(current) && current != defaults[0];

        /// <summary>
        /// For example, current "F_custom" gives ["F_custom"], while a blank current or one equal
        /// to defaults[0] gives the whole defaults array, so every known alias is offered.
        /// </summary>
        internal static string[] ResolveTags(string current, string[] defaults)
            => IsCustomTag(current, defaults) ? [current] : defaults;

        internal IEnumerable<string> GetCustomTags() => NewTagsSource.Where(c => IsCustomTag(c.current, c.defaults)).Select(c => c.current);
        /// <summary>
        /// Blank tags count as default here, so a configuration whose tags were cleared reports
        /// true.
        /// </summary>
        public bool IsDefault => !GetCustomTags().Any();

        /// <summary>
        /// The result always has ten comma-separated slots, empty where a tag is not custom. For
        /// example, with only FyTag custom as "F2" the result is ",,F2,,,,,,,". TrimEnd strips only
        /// trailing newline characters, not the commas of empty slots.
        /// </summary>
        internal string JoinTags() => string.Join(",", NewTagsSource.Select(c => IsCustomTag(c.current, c.defaults) ? c.current : string.Empty)).TrimEnd('\n');
    }
}
