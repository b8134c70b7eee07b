/*
 * Colors a step by calling a supplied function for a continuous value and passing that value to a
 * range color rule. Only the rule is saved to XML. The function must be supplied again when
 * building from XML, and Reg takes it from the first factory constructor argument. Reg also
 * registers the range color rule factory.
 */
using Hi.Common;
using Hi.Common.Messages;
using Hi.Common.XmlUtils;
using Hi.Geom;
using System.Xml.Linq;

namespace Hi.Coloring
{
    /// <summary>
    /// ユーザ定義の関数で、連続値を返して、
    /// 色を塗る
    /// </summary>
    public class FuncRangeColorGuide : IColorGuide, IMakeXmlSource, IGetRangeColorRule
    {
        public static void Reg(XFactory factory = null)
        {
            factory ??= XFactory.Default;
            factory.Generators.TryAdd(XName, (d, baseDirectory, relFile, progress, ctorDictionary) =>
            {
                // A missing or empty argument array, or a first argument of another type, leaves
                // the function null.
                return new FuncRangeColorGuide(d, ctorDictionary != null && ctorDictionary.Length > 0 ? ctorDictionary[0] as global::System.Func<object, double?> : null);
            });
            RangeColorRule.Reg(factory);
        }

        #region XElement


        public static string XName => Keys.Hi.Coloring.FuncRangeColorGuide;

        public FuncRangeColorGuide(XElement src, System.Func<object, double?> colorIndexFunc)
        {
            this.ColorIndexFunc = colorIndexFunc;
            this.RangeColorRule = new RangeColorRule(src.Element(Coloring.RangeColorRule.XName));
        }

        public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
        {
            return new XElement(XName, this.RangeColorRule.MakeXmlSource(baseDirectory, null, exhibitionOnly));
        }


        #endregion XElement

        #region ColorIndexFunc
        public System.Func<object, double?> ColorIndexFunc { get; set; }


        #endregion ColorIndexFunc

        #region RangeColorRule


        public RangeColorRule RangeColorRule { get; set; }


        #endregion RangeColorRule

        public FuncRangeColorGuide(System.Func<object, double?> colorIndexFunc, RangeColorRule rangeColorRule)
        {
            this.ColorIndexFunc = colorIndexFunc;
            this.RangeColorRule = rangeColorRule;
        }

        #region IColorGuide

        public IColorGuide GetColorGuide()
        {
            return this;
        }

        public RangeColorRule GetRangeColorRule()
        {
            return this.RangeColorRule;
        }

        public bool TryGetRgb(object step, out vec3d_t rgb)
        {
            var colorIndex = this.ColorIndexFunc?.Invoke(step);
            // A null function or a null result gives the no-value green without asking the rule.
            rgb = colorIndex is var value && value is not null ? this.RangeColorRule.GetRgb(value.Value) : ColorUtil.NoValueGreen;
            return true;
        }

        public bool TryGetRgbWithPriority(object step, out vec3d_t rgb, out double attachmentPriority)
        {
            // Unlike TryGetRgb, a null result becomes NaN and is still passed to the rule, so the
            // rule decides the color for NaN. The same signed value, not its absolute value,
            // becomes the priority.
            rgb = this.RangeColorRule.GetRgb(attachmentPriority = this.ColorIndexFunc?.Invoke(step) ?? double.NaN);
            return true;
        }


        #endregion IColorGuide
    }
}
