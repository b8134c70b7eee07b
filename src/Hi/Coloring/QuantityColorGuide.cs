/*
 * Colors a step by reading one named quantity from it and mapping that value through a range color
 * rule. Steps that do not carry keyed quantities fall back to the no-value green. The key is saved
 * as an XML attribute and the rule as a child element. Reg registers the rule factory first, then
 * this type under its own name and under the BasicColorGuide key, so both element names build the
 * same guide.
 */
using System;
using Hi.Common;
using Hi.Common.Messages;
using Hi.Common.XmlUtils;
using Hi.Geom;
using System.Xml.Linq;

namespace Hi.Coloring
{
    /// <summary>
    /// 姿勢や力の量を見て、色を教えてくれる奴
    /// </summary>
    public class QuantityColorGuide : IMakeXmlSource, IColorGuide, IGetRangeColorRule
    {
        private string mQuantityKey;
        public RangeColorRule RangeColorRule { get; set; }

        #region Factory


        public static void Reg(XFactory factory = null)
        {
            factory ??= XFactory.Default;
            Coloring.RangeColorRule.Reg(factory);
            factory.Generators.TryAdd(XName, (d, baseDirectory, relFile, progress, ctorDictionary) =>
            {
                return new QuantityColorGuide(d);
            });
            factory.Generators.TryAdd(Keys.Hi.Coloring.BasicColorGuide, (d, baseDirectory, relFile, progress, ctorDictionary) =>
            {
                return new QuantityColorGuide(d);
            });
        }


        #endregion Factory

        public string QuantityKey
        {
            get =>
                this.mQuantityKey;
            set
            {
                this.mQuantityKey = value;
            }
        }

        /// <summary>
        /// Leaves the key and the rule null. The rule must be set before a step with keyed
        /// quantities is colored, because GetRgb is called on it.
        /// </summary>
        public QuantityColorGuide()
        {
        }

        public QuantityColorGuide(string quantityKey, RangeColorRule rangeColorRule)
        {
            QuantityKey = quantityKey;
            this.RangeColorRule = rangeColorRule;
        }

        #region XElement


        public static string XName => Keys.Hi.Coloring.QuantityColorGuide;

        public QuantityColorGuide(XElement src)
        {
            // Reads the same attribute name that the discrete quantity guide uses, so both store
            // their key the same way. A missing attribute throws on Value.
            QuantityKey = src.Attribute(Keys.Hi.Coloring.DiscreteQuantityColorGuide.QuantityKey).Value;
            this.RangeColorRule = new RangeColorRule(src.Element(Coloring.RangeColorRule.XName));
        }

        public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
        {
            return new XElement(XName,
                new XAttribute(Keys.Hi.Coloring.DiscreteQuantityColorGuide.QuantityKey, QuantityKey),
                this.RangeColorRule.MakeXmlSource(baseDirectory, null, exhibitionOnly));
        }


        #endregion XElement

        #region IColorGuide


        public IColorGuide GetColorGuide()
        {
            return this;
        }

        public bool TryGetRgbWithPriority(object step, out vec3d_t rgb, out double attachmentPriority)
        {
            if (step is IGetQuantityByKey keyStep)
            {
                var i = keyStep.GetQuantityByKey(this.QuantityKey);
                rgb = this.RangeColorRule.GetRgb(i);
                // The priority is the magnitude, so quantities of -5 and 5 both give priority 5.
                attachmentPriority = Math.Abs(i);
            }
            else
            {
                rgb = ColorUtil.NoValueGreen;
                attachmentPriority = double.NaN;
            }
            return true;
        }

        public bool TryGetRgb(object step, out vec3d_t rgb)
        {
            rgb = step is IGetQuantityByKey keyValue ? this.RangeColorRule.GetRgb(keyValue.GetQuantityByKey(QuantityKey))
                : ColorUtil.NoValueGreen;
            return true;
        }

        public RangeColorRule GetRangeColorRule()
        {
            return this.RangeColorRule;
        }

        #endregion IColorGuide
    }
}
