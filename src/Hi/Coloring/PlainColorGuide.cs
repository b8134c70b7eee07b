/*
 * Gives one fixed color to every step, ignoring the step itself, and stores that color in XML as
 * the element's CSV text.
 */
using Hi.Common;
using Hi.Common.Messages;
using Hi.Common.XmlUtils;
using Hi.Geom;
using System.Xml.Linq;

namespace Hi.Coloring
{
    //色だけ教えてくれる奴
    public class PlainColorGuide : IMakeXmlSource, IColorGuide
    {
        #region Factory


        public static void Reg(XFactory factory = null)
        {
            factory ??= XFactory.Default;
            factory.Generators.TryAdd(XName, (d, baseDirectory, relFile, progress, ctorDictionary) =>
            {
                return new PlainColorGuide(d);
            });
        }


        #endregion Factory

        #region XElement


        public static string XName => Keys.Hi.Coloring.PlainColorGuide;

        public PlainColorGuide(XElement src)
        {
            // The element's whole text is the color, in the same CSV form that MakeXmlSource
            // writes back.
            Rgb = vec3d_t.ParseByCsv(src.Value);
        }

        public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
        {
            return new XElement(XName, Rgb.CsvText);
        }


        #endregion XElement

        public vec3d_t Rgb { get => rgb; set => this.rgb = value; }
        /// <summary>
        /// Defaults to (1, 1, 1), which is white on a 0-to-1 scale, when the guide is built without
        /// XML or an explicit color.
        /// </summary>
        private vec3d_t rgb = new vec3d_t(1, 1, 1);

        public PlainColorGuide()
        {
        }

        #region IGetColorGuide


        public IColorGuide GetColorGuide()
        {
            return this;
        }


        #endregion IGetColorGuide

        #region IColorGuide

        public bool TryGetRgb(object step, out vec3d_t rgb)
        {
            rgb = Rgb;
            return true;
        }

        public bool TryGetRgbWithPriority(object step, out vec3d_t rgb, out double attachmentPriority)
        {
            rgb = Rgb;
            // Reports a fixed priority of 0, whereas the other guides report NaN or a value
            // derived from the step.
            attachmentPriority = 0;
            return true;
        }

        #endregion IColorGuide
    }
}
