/*
 * Small numeric helpers: angle and unit conversions, wrapping a value into a periodic range, and
 * linear and bilinear interpolation. Interpolation covers numbers, vectors, times and generic
 * types through passed-in add and scale functions. Averaging and clamping are also here.
 */
using System.Globalization;

namespace Hi.Geom;

/// <summary>
/// 数学ユーティリティ
/// </summary>
public static class MathUtil
{
	public static double ToRad(this double deg) => deg * (Math.PI / 180);
	public static double ToDeg(this double rad) => rad * (180 / Math.PI);
	public static double ToInv(this double v) => 1 / v;
	public static double Square(this double v) => v * v;
	public static double Pow3(double v) => v * v * v;
	public static double Pow4(double v) => Square(v * v);

	/// <summary>
	/// Dividing by 60 turns mm per minute into mm per second; for example, 1200 mm/min is 20 mm/s.
	/// </summary>
	public static double Convert_mmdmin_To_mmds(double v_mmdmin) => v_mmdmin / 60;
	public static double Convert_mmds_To_mmdmin(double v_mmds) => v_mmds * 60;
	/// <summary>
	/// One revolution is 2π rad, so 60 rpm is 2π rad/s.
	/// </summary>
	public static double Convert_rpm_To_radds(double v_rpm) => v_rpm * (2 * Math.PI / 60);
	public static double Convert_radds_To_rpm(double v_radds) => v_radds * (60 / (2 * Math.PI));

	/// <summary>v を [min, max) に巡回させる。</summary>
	public static double Cycle(double v, double min, double max)
	{
		var p = max - min;
		// C# % keeps the sign of v - min, so a negative remainder is moved up by one period. For
		// example, Cycle(-30, 0, 360) gives r = -30, then 330.
		var r = (v - min) % p;
		if (r < 0) r += p;
		return min + r;
	}
	/// <summary>[0, 2π) に巡回させる。</summary>
	public static double Cycle2Pi_rad(double angle_rad) => Cycle(angle_rad, 0, 2 * Math.PI);
	/// <summary>2π の整数倍をずらして参照角に最も近い角にする。</summary>
	public static double Cycle2Pi_rad(double angle_rad, double reference_rad)
		=> angle_rad + 2 * Math.PI * Math.Round((reference_rad - angle_rad) / (2 * Math.PI));

	public static double Interpolate(double a, double b, double t) => a + (b - a) * t;
	public static TimeSpan Interpolate(TimeSpan a, TimeSpan b, double t) => a + (b - a) * t;
	public static vec3d_t Interpolate(vec3d_t a, vec3d_t b, double t) => vec3d_t.Interpolate(a, b, t);
	public static dvec3d_t Interpolate(dvec3d_t a, dvec3d_t b, double t) => new(Interpolate(a.Point, b.Point, t), Interpolate(a.Normal, b.Normal, t));
	/// <summary>
	/// Weights a by 1 - t and b by t, so t = 0 gives a and t = 1 gives b; values of t outside [0,
	/// 1] extrapolate.
	/// </summary>
	public static T Interpolate<T>(T a, T b, double t, Func<T, T, T> add, Func<T, double, T> scale) => add(scale(a, 1 - t), scale(b, t));
	/// <summary>t を [0, 1] に収めて補間する。</summary>
	public static dvec3d_t InterpolateWithinBoundary(dvec3d_t a, dvec3d_t b, double t) => t <= 0 ? a : t >= 1 ? b : Interpolate(a, b, t);
	public static vec3d_t InterpolateWithinBoundary(vec3d_t a, vec3d_t b, double t) => t <= 0 ? a : t >= 1 ? b : Interpolate(a, b, t);
	/// <summary>v の a→b 間の比 (v = a で 0, v = b で 1)</summary>
	public static double GetInterpolationRatio(double a, double b, double v) => (v - a) / (b - a);
	/// <summary>双線形補間。先頭の文字が r0 側、後の文字が r1 側の下 (D) / 上 (U)。</summary>
	public static T BilinearInterpolate<T>(T dd, T du, T ud, T uu, double r0, double r1, Func<T, double, T> mul, Func<T, T, T> add)
	{
		// Interpolates along r1 first, within the low-r0 pair (dd, du) and the high-r0 pair (ud,
		// uu), and then along r0 between those two results. For example, r0 = r1 = 0.5 gives the
		// mean of all four.
		var d = add(mul(dd, 1 - r1), mul(du, r1));
		var u = add(mul(ud, 1 - r1), mul(uu, r1));
		return add(mul(d, 1 - r0), mul(u, r0));
	}
	public static vec3d_t Average(IEnumerable<vec3d_t> src)
	{
		var sum = vec3d_t.Zero;
		int n = 0;
		foreach (var v in src) { sum += v; n++; }
		return sum / n;
	}
	public static TimeSpan Clamp(TimeSpan v, TimeSpan min, TimeSpan max) => v < min ? min : v > max ? max : v;
	/// <summary>カルチャに依らない数値文字列</summary>
	public static string ToStringWithoutCultureNum(this double v, string? format) => v.ToString(format, CultureInfo.InvariantCulture);
}
