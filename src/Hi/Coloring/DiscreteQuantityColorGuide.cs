/*
 * Colors a step by one named quantity, turning that quantity into an integer and picking a
 * discrete color for it, and reads and writes the quantity key as an XML attribute. Reg registers
 * the XElement constructor with a factory under XName, using XFactory.Default when no factory is
 * passed. TryAdd keeps any generator already registered under that name. The guide holds no other
 * state, so the key is the only thing it saves.
 */
using Hi.Common;
using Hi.Common.Extensions;
using Hi.Common.Messages;
using Hi.Common.XmlUtils;
using Hi.Geom;

namespace Hi.Coloring
{
    public class DiscreteQuantityColorGuide : IMakeXmlSource, IColorGuide
    {
        #region Factory


        public static void Reg(XFactory factory = null)
        {
            factory ??= XFactory.Default;
            factory.Generators.TryAdd(XName, (d, baseDirectory, relFile, progress, colorGuideCtorArgs) =>
            {
                return new DiscreteQuantityColorGuide(d);
            });
        }


        #endregion Factory

        #region QuantityKey

        /// <summary>
        /// 姿勢や力の名前
        /// </summary>
        public string QuantityKey
        {
            get => azi;
            set => azi = value;
        }
        private string azi;

        public DiscreteQuantityColorGuide()
        {
        }

        public DiscreteQuantityColorGuide(string quantityKey)
        {
            QuantityKey = quantityKey;
        }

        #endregion QuantityKey

        #region XElement


        public static string XName => Keys.Hi.Coloring.DiscreteQuantityColorGuide;

        public DiscreteQuantityColorGuide(System.Xml.Linq.XElement src)
        {
            // Throws if the attribute is absent, because Value is read from the null result.
            QuantityKey = src.Attribute(Keys.Hi.Coloring.DiscreteQuantityColorGuide.QuantityKey).Value;
        }

        public System.Xml.Linq.XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
        {
            return new System.Xml.Linq.XElement(XName,
                new System.Xml.Linq.XAttribute(Keys.Hi.Coloring.DiscreteQuantityColorGuide.QuantityKey, QuantityKey));
        }


        #endregion XElement

        #region IColorGuide


        public IColorGuide GetColorGuide()
        {
            return this;
        }

        public bool TryGetRgb(object step, out vec3d_t rgb)
        {
            // The quantity is cast to int, so 2.7 becomes 2 and any fraction is truncated toward
            // zero. Steps that carry no keyed quantities get the no-value green. The method
            // reports success in both cases.
            rgb = step is IGetQuantityByKey keyValue ? ColorUtil.GetDiscreteRGBWithoutPurpleAndRed((int)keyValue.GetQuantityByKey(QuantityKey))
                : ColorUtil.NoValueGreen;
            return true;
        }

        public bool TryGetRgbWithPriority(object step, out vec3d_t rgb, out double attachmentPriority)
        {
            attachmentPriority = double.NaN;
            return this.TryGetRgb(step, out rgb);
        }

        #endregion IColorGuide
    }
}
