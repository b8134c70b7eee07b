/*
 * A 2D double vector with arithmetic, dot and cross products, and the generic-math addition and
 * scaling interfaces, so generic code can sum and scale it.
 */
using System.Runtime.InteropServices;

namespace Hi.Geom;

/// <summary>
/// 2次元ベクトル
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct vec2d_t : IEquatable<vec2d_t>, System.Numerics.IAdditionOperators<vec2d_t, vec2d_t, vec2d_t>, System.Numerics.IMultiplyOperators<vec2d_t, double, vec2d_t>
{
	public double x;
	public double y;

	public vec2d_t(double x, double y) { this.x = x; this.y = y; }
	public vec2d_t(vec2d_t src) : this(src.x, src.y) { }

	public double X { readonly get => x; set => x = value; }
	public double Y { readonly get => y; set => y = value; }
	/// <summary>
	/// LengthSquare avoids the square root when only comparing lengths.
	/// </summary>
	public readonly double LengthSquare => x * x + y * y;
	public readonly double Length => Math.Sqrt(LengthSquare);
	/// <summary>
	/// Dot is positive when the angle between the vectors is under 90 degrees and zero when they
	/// are perpendicular.
	/// </summary>
	public readonly double Dot(vec2d_t v) => x * v.x + y * v.y;
	/// <summary>外積の z 成分</summary>
	public readonly double Cross(vec2d_t v) => x * v.y - y * v.x;

	public static vec2d_t operator +(vec2d_t a, vec2d_t b) => new(a.x + b.x, a.y + b.y);
	public static vec2d_t operator -(vec2d_t a, vec2d_t b) => new(a.x - b.x, a.y - b.y);
	public static vec2d_t operator -(vec2d_t a) => new(-a.x, -a.y);
	public static vec2d_t operator *(vec2d_t a, double s) => new(a.x * s, a.y * s);
	public static vec2d_t operator /(vec2d_t a, double s) => new(a.x / s, a.y / s);
	public static bool operator ==(vec2d_t a, vec2d_t b) => a.Equals(b);
	public static bool operator !=(vec2d_t a, vec2d_t b) => !a.Equals(b);
	/// <summary>
	/// double.Equals makes NaN components compare equal, so == is true for two NaN vectors.
	/// </summary>
	public readonly bool Equals(vec2d_t v) => x.Equals(v.x) && y.Equals(v.y);
	public override readonly bool Equals(object? obj) => obj is vec2d_t v && Equals(v);
	public override readonly int GetHashCode() => HashCode.Combine(x, y);
	/// <summary>
	/// Invariant formatting keeps '.' decimals, giving "1.5,2" in any culture.
	/// </summary>
	public override readonly string ToString() => FormattableString.Invariant($"{x},{y}");
}
