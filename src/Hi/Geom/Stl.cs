/*
 * Holds a triangle list that can be transformed in place, summed for area, or used to widen a
 * bounding box by each vertex.
 */
namespace Hi.Geom;

/// <summary>
/// 三角形メッシュ
/// </summary>
public class Stl : IExpandToBox3d
{
	public List<tri3d_t> Tris { get; }

	public Stl() { Tris = new(); }
	public Stl(int capacity) { Tris = new(capacity); }
	/// <summary>
	/// Shares the given list, whereas the Stl copy constructor copies it.
	/// </summary>
	public Stl(List<tri3d_t> tris) { Tris = tris; }
	public Stl(Stl src) { Tris = new(src.Tris); }

	/// <summary>全三角形を変換する。</summary>
	public Stl Transform(mat4d_t mat)
	{
		for (int i = 0; i < Tris.Count; i++) Tris[i] = new tri3d_t(Tris[i], mat);
		return this;
	}
	/// <summary>表面積</summary>
	public double Area => Tris.Sum(t => t.Area);
	public void ExpandToBox3d(ref box3d_t dst)
	{
		foreach (var t in Tris) dst = dst.Expanded(t.p0).Expanded(t.p1).Expanded(t.p2);
	}
}
