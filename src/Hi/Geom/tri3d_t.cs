/*
 * Three vertices with indexing and transformation, and an area taken from the cross product of two
 * edges.
 */
using System.Runtime.InteropServices;

namespace Hi.Geom;

/// <summary>
/// 三角形
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct tri3d_t
{
	public vec3d_t p0;
	public vec3d_t p1;
	public vec3d_t p2;

	public tri3d_t(vec3d_t p0, vec3d_t p1, vec3d_t p2) { this.p0 = p0; this.p1 = p1; this.p2 = p2; }
	/// <summary>変換した三角形</summary>
	public tri3d_t(tri3d_t src, mat4d_t mat) : this(src.p0 * mat, src.p1 * mat, src.p2 * mat) { }

	public vec3d_t this[int i]
	{
		readonly get => i switch { 0 => p0, 1 => p1, 2 => p2, _ => throw new IndexOutOfRangeException() };
		set { switch (i) { case 0: p0 = value; break; case 1: p1 = value; break; case 2: p2 = value; break; default: throw new IndexOutOfRangeException(); } }
	}
	/// <summary>面積ベクトルの 2 倍 (右手系の法線方向)</summary>
	public readonly vec3d_t DoubleAreaNormal => (p1 - p0).GetCross(p2 - p0);
	/// <summary>
	/// For (0,0,0), (1,0,0), (0,1,0) the double-area normal is (0,0,1) and the area 0.5; vertex
	/// order sets the normal's sign.
	/// </summary>
	public readonly double Area => DoubleAreaNormal.Length / 2;
}
