namespace Hi.Geom;

/// <summary>
/// 幾何ユーティリティ
/// </summary>
public static class GeomUtil
{
	/// <summary>src を包む箱</summary>
	public static box3d_t GetBox3d(IExpandToBox3d src) => new(src);
	/// <summary>box を mat で変換した箱で dst を広げる。</summary>
	public static void ExpandToBox3d(box3d_t box, mat4d_t mat, ref box3d_t dst) => dst = dst.Expanded(box.GetTransformedBoundingBox(mat));
	/// <summary>mat で変換した src で dst を広げる。</summary>
	public static void ExpandToBox3d(this IExpandToBox3d src, mat4d_t mat, ref box3d_t dst)
	{
		var box = new box3d_t(src);
		if (!box.IsReversedPoleBox) ExpandToBox3d(box, mat, ref dst);
	}
	/// <summary>直線 p0 + s d0 と p1 + t d1 の最近点対の中点 (交わるならその交点)</summary>
	public static vec3d_t GetRayIntersection(vec3d_t p0, vec3d_t d0, vec3d_t p1, vec3d_t d1)
	{
		var w = p0 - p1;
		double a = d0.Dot(d0), b = d0.Dot(d1), c = d1.Dot(d1), d = d0.Dot(w), e = d1.Dot(w);
		double den = a * c - b * b;
		double s = (b * e - c * d) / den, t = (a * e - b * d) / den;
		return ((p0 + d0 * s) + (p1 + d1 * t)) / 2;
	}
	/// <summary>線分 ab 上で p に最も近い点</summary>
	public static vec2d_t GetNearestPointOnLineSegment(vec2d_t p, vec2d_t a, vec2d_t b)
	{
		var ab = b - a;
		var l2 = ab.LengthSquare;
		if (l2 == 0) return a;
		var t = Math.Clamp((p - a).Dot(ab) / l2, 0, 1);
		return a + ab * t;
	}
}
