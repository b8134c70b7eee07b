/*
 * A point paired with a direction, with component-wise arithmetic, six-slot indexing, and equality
 * built on the members' own equality.
 */
using System.Runtime.InteropServices;

namespace Hi.Geom;

/// <summary>
/// 点と方向の組 (core.dll と共有する 48 バイトの構造体)
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct dvec3d_t : IEquatable<dvec3d_t>
{
	public vec3d_t Point;
	public vec3d_t Normal;

	public dvec3d_t(vec3d_t point, vec3d_t normal) { Point = point; Normal = normal; }
	public dvec3d_t(double x, double y, double z, double i, double j, double k) : this(new vec3d_t(x, y, z), new vec3d_t(i, j, k)) { }
	public dvec3d_t(dvec3d_t src) : this(src.Point, src.Normal) { }

	public static dvec3d_t NaN => new(vec3d_t.NaN, vec3d_t.NaN);
	public static dvec3d_t GenNaN() => NaN;

	/// <summary>0..2 は Point、3..5 は Normal の成分</summary>
	public double this[int i]
	{
		readonly get => i < 3 ? Point[i] : Normal[i - 3];
		// Point and Normal are fields, so indexing them writes straight into this struct; an index
		// below 0 or above 5 throws from vec3d_t's indexer.
		set { if (i < 3) Point[i] = value; else Normal[i - 3] = value; }
	}

	public static dvec3d_t operator +(dvec3d_t a, dvec3d_t b) => new(a.Point + b.Point, a.Normal + b.Normal);
	public static dvec3d_t operator -(dvec3d_t a, dvec3d_t b) => new(a.Point - b.Point, a.Normal - b.Normal);
	public readonly dvec3d_t GetEachValueAbs() => new(Point.GetEachValueAbs(), Normal.GetEachValueAbs());
	/// <summary>
	/// Scales both parts, so a unit Normal keeps unit length only when s is 1 or -1.
	/// </summary>
	public static dvec3d_t operator *(dvec3d_t a, double s) => new(a.Point * s, a.Normal * s);
	public static bool operator ==(dvec3d_t a, dvec3d_t b) => a.Equals(b);
	public static bool operator !=(dvec3d_t a, dvec3d_t b) => !a.Equals(b);
	/// <summary>
	/// Compares through double.Equals, so NaN equals NaN here, and == follows this, making two NaN
	/// instances equal.
	/// </summary>
	public readonly bool Equals(dvec3d_t o) => Point.Equals(o.Point) && Normal.Equals(o.Normal);
	public override readonly bool Equals(object? obj) => obj is dvec3d_t o && Equals(o);
	public override readonly int GetHashCode() => HashCode.Combine(Point, Normal);
	public override readonly string ToString() => $"{Point},{Normal}";
	/// <summary>
	/// Gives six comma-joined numbers, point then normal, both parts formatted with the same
	/// format.
	/// </summary>
	public readonly string ToString(string? format) => $"{Point.ToString(format)},{Normal.ToString(format)}";
}
