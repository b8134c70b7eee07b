/*
 * Holds an NC comment's text and quote mark, and an XML-serializable environment element that
 * XFactory creates by the name SoftNcEnv and writes out empty.
 */
using Hi.Common.XmlUtils;
using Hi.Geom;
using System.Xml.Linq;

namespace Hi.NcParsers
{
    public class SoftNcComment
    {
        public string Content { get; set; }
        public string QuoteMark { get; set; }
    }

    public class SoftNcEnv : IMakeXmlSource
    {
        /// <summary>
        /// The static constructor runs before the type is first used, so the factory entry exists
        /// only once SoftNcEnv has been touched.
        /// </summary>
        static SoftNcEnv()
        {
            XFactory.Regs.Add(XName, (src, baseDirectory, relFile, gParams) => new SoftNcEnv(src, baseDirectory, relFile));
        }
        public static string XName => "SoftNcEnv";

        public SoftNcEnv(XElement src, string baseDirectory, string relFile)
        {
        }

        public XElement MakeXmlSource(string baseDirectory, string? relFile, bool exhibitionOnly)
        {
            XElement ret = new XElement(XName);
            return ret;
        }
    }
}
