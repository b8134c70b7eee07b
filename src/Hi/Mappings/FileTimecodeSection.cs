/*
 * Describes a file section by a timecode range and round-trips it through XML. The constructor
 * packs begin and end into a Range<TimeSpan>. The XML elements are named Min and Max, the names
 * nameof takes from the range's members, and hold XmlConvert duration strings. Reg registers the
 * XElement constructor on the given or default XFactory.
 */
using System.Xml;
using System.Xml.Linq;
using Hi.Common;
using Hi.Common.XmlUtils;

namespace Hi.Mappings
{
    /// <summary>A section of a file given by timecodes.</summary>
    public class FileTimecodeSection : IFileTimeSection, IMakeXmlSource
    {
        public static string XName => nameof(FileTimecodeSection);

        public static void Reg(XFactory factory = null)
        {
            factory ??= XFactory.Default;
            factory.Generators.TryAdd(XName, (src, baseDirectory, relFile, progress, res) => new FileTimecodeSection(src));
        }

        public FileTimecodeSection(string relFile, TimeSpan begin, TimeSpan end)
        {
            File = relFile;
            TimeRange = new Range<TimeSpan>(begin, end);
        }

        /// <summary>
        /// Reads the Min and Max elements that MakeXmlSource writes, so its output loads back with
        /// the same begin and end.
        /// </summary>
        public FileTimecodeSection(XElement src)
            : this(src.Element(nameof(File)).Value,
                  XmlConvert.ToTimeSpan(src.Element(nameof(TimeRange.Min)).Value),
                  XmlConvert.ToTimeSpan(src.Element(nameof(TimeRange.Max)).Value)) { }

        public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
            => new(XName,
                new XElement(nameof(File), File),
                new XElement(nameof(TimeRange.Min), XmlConvert.ToString(TimeRange.Min)),
                new XElement(nameof(TimeRange.Max), XmlConvert.ToString(TimeRange.Max)));

        public string File { get; set; }

        public Range<TimeSpan> TimeRange { get; set; }
    }
}
