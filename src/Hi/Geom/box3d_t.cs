/*
 * Axis-aligned bounds that start empty as the inverted box and grow by taking component minima and
 * maxima of points, boxes or any IExpandToBox3d source.
 */
using System.Runtime.InteropServices;

namespace Hi.Geom;

/// <summary>
/// 軸平行な箱
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct box3d_t : IExpandToBox3d
{
	public vec3d_t Min;
	public vec3d_t Max;

	public box3d_t(vec3d_t min, vec3d_t max) { Min = min; Max = max; }
	/// <summary>対象を包む箱</summary>
	public box3d_t(IExpandToBox3d src) : this()
	{
		// Starting inverted means the first expansion sets the box to exactly that source; a null
		// source leaves it empty.
		this = ReversedPoleBox;
		src?.ExpandToBox3d(ref this);
	}
	public box3d_t(IEnumerable<IExpandToBox3d> src) : this()
	{
		this = ReversedPoleBox;
		foreach (var s in src) s?.ExpandToBox3d(ref this);
	}

	/// <summary>何も含まない箱 (Min = +∞, Max = -∞)</summary>
	public static box3d_t ReversedPoleBox => new(
		new vec3d_t(double.PositiveInfinity, double.PositiveInfinity, double.PositiveInfinity),
		new vec3d_t(double.NegativeInfinity, double.NegativeInfinity, double.NegativeInfinity));

	public readonly bool IsReversedPoleBox => Min.x > Max.x || Min.y > Max.y || Min.z > Max.z;
	public readonly bool IsFinite => Min.IsAllFinite && Max.IsAllFinite;
	public readonly vec3d_t Dim => Max - Min;
	public readonly vec3d_t Center => (Min + Max) / 2;

	/// <summary>中心を原点へ移し、外接球を単位球にして、正面 (-Y 側) から見る変換</summary>
	public readonly mat4d_t FrontView => new mat4d_t(-Center) * new mat4d_t(2 / Dim.Length) * new mat4d_t(vec3d_t.UnitX, -Math.PI / 2);
	public readonly box3d_t Expanded(vec3d_t p) => new(
		new vec3d_t(Math.Min(Min.x, p.x), Math.Min(Min.y, p.y), Math.Min(Min.z, p.z)),
		new vec3d_t(Math.Max(Max.x, p.x), Math.Max(Max.y, p.y), Math.Max(Max.z, p.z)));
	/// <summary>
	/// An empty box is skipped because its infinite corners would otherwise spread infinity into
	/// this box.
	/// </summary>
	public readonly box3d_t Expanded(box3d_t b) => b.IsReversedPoleBox ? this : Expanded(b.Min).Expanded(b.Max);

	/// <summary>8 頂点を変換して包む箱</summary>
	public readonly box3d_t GetTransformedBoundingBox(mat4d_t mat)
	{
		var r = ReversedPoleBox;
		// An empty box comes back empty, since transforming its infinite corners could yield NaN.
		if (IsReversedPoleBox) return r;
		// Bits 0, 1 and 2 of i pick Max over Min for x, y and z; i = 5 gives (Max.x, Min.y,
		// Max.z).
		for (int i = 0; i < 8; i++)
			r = r.Expanded(new vec3d_t((i & 1) == 0 ? Min.x : Max.x, (i & 2) == 0 ? Min.y : Max.y, (i & 4) == 0 ? Min.z : Max.z) * mat);
		return r;
	}

	public readonly void ExpandToBox3d(ref box3d_t dst) => dst = dst.Expanded(this);
	public override readonly string ToString() => $"{Min};{Max}";
}
