using Hi.Geom;

namespace Hi.Coloring
{
    /// <summary>
    /// Colour conversions and fixed colours; hue, saturation and lightness run from 0 to 1.
    /// </summary>
    public static class ColorUtil
    {
        private const double GoldenRatioConjugate = 0.6180339887498949;

        /// <summary>Colour of a step or part that has no value.</summary>
        public static vec3d_t NoValueGreen => new(0.45, 0.75, 0.45);

        /// <summary>Colour of a step whose state is not decided yet.</summary>
        public static vec3d_t UndeterminedPurple => new(0.6, 0.35, 0.8);

        public static vec3d_t HslToRgb(double hue, double saturation, double lightness)
        {
            hue -= Math.Floor(hue);
            double c = (1 - Math.Abs(2 * lightness - 1)) * saturation;
            double h6 = hue * 6;
            double x = c * (1 - Math.Abs(h6 % 2 - 1));
            double m = lightness - c / 2;
            var (r, g, b) = (int)h6 switch
            {
                0 => (c, x, 0d),
                1 => (x, c, 0d),
                2 => (0d, c, x),
                3 => (0d, x, c),
                4 => (x, 0d, c),
                _ => (c, 0d, x),
            };
            return new vec3d_t(r + m, g + m, b + m);
        }

        /// <summary>A colour for an index; neighbouring indices get far-apart hues.</summary>
        public static vec3d_t GetDiscreteRgb(int index) => HslToRgb(IndexHue(index), 1, 0.5);

        /// <summary>As <see cref="GetDiscreteRgb"/>, with hues kept between orange and blue (no red, no purple).</summary>
        public static vec3d_t GetDiscreteRGBWithoutPurpleAndRed(int index) => HslToRgb(0.08 + IndexHue(index) * 0.6, 1, 0.5);

        /// <summary>A muted colour that stays the same for the same id.</summary>
        public static vec3d_t GetGloomyColor(Guid id, double saturation, double lightness)
            => HslToRgb((uint)id.GetHashCode() / (double)uint.MaxValue, saturation, lightness);

        private static double IndexHue(int index)
        {
            double h = index * GoldenRatioConjugate;
            return h - Math.Floor(h);
        }
    }
}
