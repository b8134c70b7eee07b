/*
 * A 3D double vector that serves as point and direction: it is built from components, axes, polar
 * form, streams and CSV text, and it does arithmetic, angles and products. It transforms through
 * mat4d_t either as a point with translation or as a direction without it. It also grows bounding
 * boxes and writes and reads binary and text forms.
 */
using System.Globalization;
using System.Runtime.InteropServices;

namespace Hi.Geom;

/// <summary>
/// 3次元ベクトル (core.dll と共有する 24 バイトの構造体)
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct vec3d_t : IEquatable<vec3d_t>, IExpandToBox3d
{
	public double x;
	public double y;
	public double z;

	public vec3d_t(double x, double y, double z) { this.x = x; this.y = y; this.z = z; }
	public vec3d_t(vec3d_t src) : this(src.x, src.y, src.z) { }
	/// <summary>軸 <paramref name="axis"/> の成分を a とし、続く軸 (巡回) を b, c とする。</summary>
	public vec3d_t(int axis, double a, double b, double c) : this()
	{
		// Axis 1 with (a,b,c) gives y=a, z=b, x=c; axis 4 acts as 1, but a negative axis leaves a
		// negative remainder and throws from the indexer.
		this[axis % 3] = a; this[(axis + 1) % 3] = b; this[(axis + 2) % 3] = c;
	}
	/// <summary>軸 <paramref name="axis"/> の成分だけを a とする。</summary>
	public vec3d_t(int axis, double a) : this(axis, a, 0, 0) { }
	/// <summary>
	/// Radius 2 at angle π/2 with Z 5 gives about (0, 2, 5).
	/// </summary>
	public vec3d_t(Polar3d src) : this(src.R * Math.Cos(src.Angle_rad), src.R * Math.Sin(src.Angle_rad), src.Z) { }
	public vec3d_t(BinaryReader reader) : this(reader.ReadDouble(), reader.ReadDouble(), reader.ReadDouble()) { }
	public vec3d_t(IEnumerable<double> src) : this()
	{
		int i = 0;
		// Takes at most three values; missing ones stay zero, so {7} gives (7,0,0).
		foreach (var v in src) { if (i == 3) break; this[i++] = v; }
	}
	/// <summary>CSV 文字列 "x,y,z" から作る。</summary>
	public vec3d_t(string csv) : this(ParseByCsv(csv)) { }

	public static vec3d_t Zero => new(0, 0, 0);
	public static vec3d_t NaN => new(double.NaN, double.NaN, double.NaN);
	public static vec3d_t UnitX => new(1, 0, 0);
	public static vec3d_t UnitY => new(0, 1, 0);
	public static vec3d_t UnitZ => new(0, 0, 1);
	public static vec3d_t XAxis => UnitX;

	public double X { readonly get => x; set => x = value; }
	public double Y { readonly get => y; set => y = value; }
	public double Z { readonly get => z; set => z = value; }

	public double this[int i]
	{
		readonly get => i switch { 0 => x, 1 => y, 2 => z, _ => throw new IndexOutOfRangeException() };
		set { switch (i) { case 0: x = value; break; case 1: y = value; break; case 2: z = value; break; default: throw new IndexOutOfRangeException(); } }
	}
	public readonly double At(int i) => this[i];
	/// <summary>
	/// Yields x, y and z in order, which GetCsvText joins.
	/// </summary>
	public readonly IEnumerable<double> Enumerate() { yield return x; yield return y; yield return z; }

	public readonly double LengthSquare => x * x + y * y + z * z;
	public readonly double Length => Math.Sqrt(LengthSquare);
	/// <summary>
	/// Exact comparison, so a tiny nonzero vector is not zero; -0 components count as zero.
	/// </summary>
	public readonly bool IsZero => x == 0 && y == 0 && z == 0;
	public readonly bool IsAllFinite => double.IsFinite(x) && double.IsFinite(y) && double.IsFinite(z);
	public readonly bool IsAllNaN => double.IsNaN(x) && double.IsNaN(y) && double.IsNaN(z);
	public readonly vec2d_t XY => new(x, y);
	/// <summary>絶対値が最大の成分の軸</summary>
	public readonly int MaxAbsDir => Math.Abs(x) >= Math.Abs(y) ? (Math.Abs(x) >= Math.Abs(z) ? 0 : 2) : (Math.Abs(y) >= Math.Abs(z) ? 1 : 2);

	public readonly double Dot(vec3d_t v) => x * v.x + y * v.y + z * v.z;
	public readonly vec3d_t GetCross(vec3d_t v) => new(y * v.z - z * v.y, z * v.x - x * v.z, x * v.y - y * v.x);
	/// <summary>
	/// A zero vector divides 0 by 0 and gives NaN components.
	/// </summary>
	public readonly vec3d_t GetNormalized() => this / Length;
	public readonly vec3d_t GetMulEach(vec3d_t v) => new(x * v.x, y * v.y, z * v.z);
	public readonly vec3d_t GetEachValueAbs() => new(Math.Abs(x), Math.Abs(y), Math.Abs(z));
	public readonly vec3d_t GetEachNanToZero() => new(double.IsNaN(x) ? 0 : x, double.IsNaN(y) ? 0 : y, double.IsNaN(z) ? 0 : z);
	/// <summary>平面法線の軸 <paramref name="planeNormalDir"/> に続く 2 軸 (巡回) の成分</summary>
	public readonly vec2d_t GetVec2dByPlaneDir(int planeNormalDir) => new(this[(planeNormalDir + 1) % 3], this[(planeNormalDir + 2) % 3]);
	/// <summary>v とのなす角 [0, π]</summary>
	public readonly double GetRadian(vec3d_t v) => Math.Atan2(GetCross(v).Length, Dot(v));
	/// <summary>
	/// Needs no unit vectors, since GetRadian's atan2 of cross length and dot does not depend on
	/// scale.
	/// </summary>
	public readonly double GetRadianByUnitVector(vec3d_t v) => GetRadian(v);
	/// <summary>axis 回り (右手系) に this から v への符号付き角 (-π, π]</summary>
	public readonly double GetRadian(vec3d_t v, vec3d_t axis) => Math.Atan2(GetCross(v).Dot(axis.GetNormalized()), Dot(v));
	/// <summary>平行移動を除いた変換 (方向ベクトルの変換)</summary>
	public readonly vec3d_t GetMulWithoutTrans(mat4d_t mat) => new(
		x * mat.m[0] + y * mat.m[4] + z * mat.m[8],
		x * mat.m[1] + y * mat.m[5] + z * mat.m[9],
		x * mat.m[2] + y * mat.m[6] + z * mat.m[10]);

	/// <summary>
	/// t = 0 gives a, t = 1 gives b, and t outside [0,1] extrapolates along the line; t = 0.5
	/// between (0,0,0) and (2,4,6) gives (1,2,3).
	/// </summary>
	public static vec3d_t Interpolate(vec3d_t a, vec3d_t b, double t) => a + (b - a) * t;
	public static vec3d_t ParseByCsv(string csv)
	{
		// Splits on commas and parses with invariant culture; fewer than three parts throws, extra
		// parts are ignored, and a comma cannot serve as decimal separator.
		var s = csv.Split(',');
		return new(double.Parse(s[0], CultureInfo.InvariantCulture), double.Parse(s[1], CultureInfo.InvariantCulture), double.Parse(s[2], CultureInfo.InvariantCulture));
	}
	/// <summary>
	/// Formats each component with the same format string, e.g. "F1" gives "1.0,2.0,3.0"; with no
	/// format the text is one that ParseByCsv reads back.
	/// </summary>
	public readonly string GetCsvText(string? format = null) => string.Join(",", Enumerate().Select(d => d.ToString(format, CultureInfo.InvariantCulture)));
	public readonly string CsvText => GetCsvText();
	/// <summary>
	/// Lets a single point grow a box; on an empty box the result is the box of just this point.
	/// </summary>
	public readonly void ExpandToBox3d(ref box3d_t dst) => dst = dst.Expanded(this);
	/// <summary>
	/// Writes x, y and z in the order the BinaryReader constructor reads them.
	/// </summary>
	public readonly void WriteBin(BinaryWriter writer) { writer.Write(x); writer.Write(y); writer.Write(z); }

	public static vec3d_t operator +(vec3d_t a, vec3d_t b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
	public static vec3d_t operator -(vec3d_t a, vec3d_t b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
	public static vec3d_t operator -(vec3d_t a) => new(-a.x, -a.y, -a.z);
	public static vec3d_t operator *(vec3d_t a, double s) => new(a.x * s, a.y * s, a.z * s);
	public static vec3d_t operator *(double s, vec3d_t a) => a * s;
	public static vec3d_t operator /(vec3d_t a, double s) => new(a.x / s, a.y / s, a.z / s);
	/// <summary>点の変換 (行ベクトル: v' = v * mat, 平行移動を含む)</summary>
	public static vec3d_t operator *(vec3d_t v, mat4d_t mat) => v.GetMulWithoutTrans(mat) + mat.Trans;
	public static bool operator ==(vec3d_t a, vec3d_t b) => a.Equals(b);
	public static bool operator !=(vec3d_t a, vec3d_t b) => !a.Equals(b);

	/// <summary>
	/// Uses double.Equals per component, so NaN equals NaN and == agrees; the hash is consistent
	/// with it.
	/// </summary>
	public readonly bool Equals(vec3d_t v) => x.Equals(v.x) && y.Equals(v.y) && z.Equals(v.z);
	/// <summary>Equal within <paramref name="tolerance"/> on each component.</summary>
	public readonly bool Equals(vec3d_t v, double tolerance) => Math.Abs(x - v.x) <= tolerance && Math.Abs(y - v.y) <= tolerance && Math.Abs(z - v.z) <= tolerance;
	public override readonly bool Equals(object? obj) => obj is vec3d_t v && Equals(v);
	public override readonly int GetHashCode() => HashCode.Combine(x, y, z);
	public override readonly string ToString() => GetCsvText();
	public readonly string ToString(string? format) => GetCsvText(format);
}
