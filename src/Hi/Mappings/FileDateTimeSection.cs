/*
 * Describes a section of a relative file by its begin and end date-times and round-trips it
 * through XML. Reg adds a generator under XName to the given XFactory, or the default one, and
 * that generator calls the XElement constructor. MakeXmlSource writes the matching File,
 * BeginDateTime and EndDateTime elements. Date-times use the round-trip kind mode, so their
 * DateTimeKind (UTC, local or unspecified) survives the text form.
 */
using System.Xml;
using System.Xml.Linq;
using Hi.Common.XmlUtils;

namespace Hi.Mappings
{
    /// <summary>A section of a file given by date-times; the mapping converts them to timecodes.</summary>
    public class FileDateTimeSection : IFileTimeSection, IMakeXmlSource
    {
        public static string XName => nameof(FileDateTimeSection);

        public static void Reg(XFactory factory = null)
        {
            factory ??= XFactory.Default;
            // TryAdd leaves an existing generator under the same name in place, so calling Reg
            // twice does not replace it.
            factory.Generators.TryAdd(XName, (src, baseDirectory, relFile, progress, res) => new FileDateTimeSection(src));
        }

        public FileDateTimeSection(string relFile, DateTime beginDateTime, DateTime endDateTime)
        {
            File = relFile;
            BeginDateTime = beginDateTime;
            EndDateTime = endDateTime;
        }

        /// <summary>
        /// No defaults apply: a missing child element makes Element return null, and reading its
        /// Value then throws.
        /// </summary>
        public FileDateTimeSection(XElement src)
            : this(src.Element(nameof(File)).Value,
                  XmlConvert.ToDateTime(src.Element(nameof(BeginDateTime)).Value, XmlDateTimeSerializationMode.RoundtripKind),
                  XmlConvert.ToDateTime(src.Element(nameof(EndDateTime)).Value, XmlDateTimeSerializationMode.RoundtripKind)) { }

        public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
            => new(XName,
                new XElement(nameof(File), File),
                new XElement(nameof(BeginDateTime), XmlConvert.ToString(BeginDateTime, XmlDateTimeSerializationMode.RoundtripKind)),
                new XElement(nameof(EndDateTime), XmlConvert.ToString(EndDateTime, XmlDateTimeSerializationMode.RoundtripKind)));

        public string File { get; set; }

        public DateTime BeginDateTime { get; set; }

        public DateTime EndDateTime { get; set; }
    }
}
