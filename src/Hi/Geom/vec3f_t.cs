/*
 * Single-precision x, y and z in sequential layout, with only a component constructor.
 */
using System.Runtime.InteropServices;

namespace Hi.Geom;

/// <summary>
/// 3次元ベクトル (単精度)
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct vec3f_t
{
	public float x;
	public float y;
	public float z;

	public vec3f_t(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
}
