using System.Xml;
using System.Xml.Linq;
using Hi.Common.XmlUtils;
using Hi.Geom;

namespace Hi.Coloring
{
    /// <summary>
    /// Colours a value by its place in [<see cref="Min"/>, <see cref="Max"/>]: blue at the minimum through green to red at the maximum.
    /// Values outside are clamped; a non-finite value gets <see cref="ColorUtil.NoValueGreen"/>.
    /// </summary>
    public class RangeColorRule : IMakeXmlSource
    {
        private const double MinHue = 2d / 3;

        public static string XName => nameof(RangeColorRule);

        public static void Reg(XFactory factory = null)
        {
            factory ??= XFactory.Default;
            factory.Generators.TryAdd(XName, (src, baseDirectory, relFile, progress, res) => new RangeColorRule(src));
        }

        public RangeColorRule(double min, double max)
        {
            Min = min;
            Max = max;
        }

        public RangeColorRule(XElement src)
            : this(XmlConvert.ToDouble(src.Element(nameof(Min))!.Value), XmlConvert.ToDouble(src.Element(nameof(Max))!.Value)) { }

        public double Min { get; set; }
        public double Max { get; set; }

        public vec3d_t GetRgb(double value)
        {
            if (!double.IsFinite(value))
                return ColorUtil.NoValueGreen;
            double ratio = Max == Min ? (value < Min ? 0 : 1) : Math.Clamp((value - Min) / (Max - Min), 0, 1);
            return ColorUtil.HslToRgb((1 - ratio) * MinHue, 1, 0.5);
        }

        public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
            => new(XName, new XElement(nameof(Min), XmlConvert.ToString(Min)), new XElement(nameof(Max), XmlConvert.ToString(Max)));
    }
}
