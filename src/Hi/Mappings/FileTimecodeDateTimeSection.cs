/*
 * Describes a file section by begin and end timecodes held as TimeSpan values and round-trips it
 * through XML. Reg registers the XElement constructor under XName on the given or default
 * XFactory, and MakeXmlSource writes File, BeginTimecode and EndTimecode. Timecodes go through
 * XmlConvert as ISO 8601 durations, so 90 seconds is written as PT1M30S and parsed back the same
 * way.
 */
using System.Xml;
using System.Xml.Linq;
using Hi.Common.XmlUtils;

namespace Hi.Mappings
{
    /// <summary>A section of a file given by the timecodes of its begin and end date-times.</summary>
    public class FileTimecodeDateTimeSection : IFileTimeSection, IMakeXmlSource
    {
        public static string XName => nameof(FileTimecodeDateTimeSection);

        public static void Reg(XFactory factory = null)
        {
            factory ??= XFactory.Default;
            factory.Generators.TryAdd(XName, (src, baseDirectory, relFile, progress, res) => new FileTimecodeDateTimeSection(src));
        }

        public FileTimecodeDateTimeSection(string relFile, TimeSpan beginTimecode, TimeSpan endTimecode)
        {
            File = relFile;
            BeginTimecode = beginTimecode;
            EndTimecode = endTimecode;
        }

        /// <summary>
        /// Each of the three child elements must be present, and any other elements are ignored.
        /// </summary>
        public FileTimecodeDateTimeSection(XElement src)
            : this(src.Element(nameof(File)).Value,
                  XmlConvert.ToTimeSpan(src.Element(nameof(BeginTimecode)).Value),
                  XmlConvert.ToTimeSpan(src.Element(nameof(EndTimecode)).Value)) { }

        public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
            => new(XName,
                new XElement(nameof(File), File),
                new XElement(nameof(BeginTimecode), XmlConvert.ToString(BeginTimecode)),
                new XElement(nameof(EndTimecode), XmlConvert.ToString(EndTimecode)));

        public string File { get; set; }

        public TimeSpan BeginTimecode { get; set; }

        public TimeSpan EndTimecode { get; set; }
    }
}
