/*
 * Fills between two point lists, two triangles per segment pair; lists of 3 and 5 points give 4
 * triangles.
 */
namespace Hi.Geom;

/// <summary>
/// 三角形のユーティリティ
/// </summary>
public static class Tri3dUtil
{
	/// <summary>対応する点を持つ 2 本の折れ線の間を三角形で埋め、dst に加える。</summary>
	public static void GenTrisByAlignedLists(IReadOnlyList<vec3d_t> a, IReadOnlyList<vec3d_t> b, List<tri3d_t> dst)
	{
		for (int k = 0; k + 1 < Math.Min(a.Count, b.Count); k++)
		{
			dst.Add(new tri3d_t(a[k], a[k + 1], b[k + 1]));
			dst.Add(new tri3d_t(a[k], b[k + 1], b[k]));
		}
	}
}
