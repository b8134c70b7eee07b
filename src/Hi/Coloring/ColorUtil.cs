using Hi.Geom;
using System;

namespace Hi.Coloring
{
	public static class ColorUtil
	{
		/// <summary>
		/// RGB (0..1) of a colour given by hue (0..1, a turn), saturation and lightness (0..1).
		/// </summary>
		public static vec3d_t HslToRgb(double hue, double saturation, double lightness)
		{
			double c = (1 - Math.Abs(2 * lightness - 1)) * saturation;
			double h = (hue - Math.Floor(hue)) * 6;
			double x = c * (1 - Math.Abs(h % 2 - 1));
			vec3d_t rgb = h switch { < 1 => new(c, x, 0), < 2 => new(x, c, 0), < 3 => new(0, c, x), < 4 => new(0, x, c), < 5 => new(x, 0, c), _ => new(c, 0, x) };
			double m = lightness - c / 2;
			return rgb + new vec3d_t(m, m, m);
		}

		/// <summary>
		/// A muted colour that stays the same for the same <paramref name="guid"/>: its hue comes from the GUID.
		/// </summary>
		public static vec3d_t GetGloomyColor(Guid guid, double saturation, double lightness)
			=> HslToRgb(BitConverter.ToUInt32(guid.ToByteArray(), 0) / (double)uint.MaxValue, saturation, lightness);
	}
}
