/*
 * Helpers for revolution profiles of (Z, R) points. They densify a profile so neighbours are at
 * most a step apart, and fetch a profile from known geometry types. They also find the largest
 * radius at a height by interpolating across segments that cross it, and sample a triangle mesh
 * into a per-height maximum-radius envelope.
 */
namespace Hi.Geom;

/// <summary>
/// <see cref="PairZr"/> のユーティリティ
/// </summary>
public static class PairZrUtil
{
	/// <summary>隣接点間の距離が resolution_mm 以下になるように線分上に点を補う。</summary>
	public static IEnumerable<PairZr> GetIntensiveZrs(this IEnumerable<PairZr> src, double resolution_mm)
	{
		PairZr pre = null;
		foreach (var p in src)
		{
			if (pre != null)
			{
				double len = Math.Sqrt(MathUtil.Square(p.Z - pre.Z) + MathUtil.Square(p.R - pre.R));
				// Splits each segment into n equal parts and yields the n - 1 inner points before
				// its end point. For example, a length of 2.5 with resolution 1 gives n = 3, with
				// points at 1/3 and 2/3.
				int n = Math.Max(1, (int)Math.Ceiling(len / resolution_mm));
				for (int i = 1; i < n; i++)
					yield return new PairZr(MathUtil.Interpolate(pre.Z, p.Z, (double)i / n), MathUtil.Interpolate(pre.R, p.R, (double)i / n));
			}
			yield return p;
			pre = p;
		}
	}

	/// <summary>幾何の回転断面 (<see cref="Cylindroid"/>, <see cref="ExtendedCylinder"/>, <see cref="IGetZrList"/>)。無ければ null。</summary>
	public static List<PairZr> GetZrList(IGetStl geom) => geom switch
	{
		Cylindroid c => c.PairZrs,
		ExtendedCylinder e => e.Cylindroid?.PairZrs,
		IGetZrList z => z.GetZrList(),
		_ => null
	};

	/// <summary>高さ z での断面の最大半径 (z を跨ぐ線分を補間)。該当が無ければ NaN。</summary>
	public static double GetMaxRByZ(IReadOnlyList<PairZr> profile, double z)
	{
		double r = double.NaN;
		for (int i = 0; i < profile.Count; i++)
		{
			var p = profile[i];
			if (p.Z == z) r = double.IsNaN(r) ? p.R : Math.Max(r, p.R);
			if (i == 0) continue;
			var q = profile[i - 1];
			// A negative product means q and p lie strictly on opposite sides of z. Points exactly
			// at z are handled by the equality check above, so they are not counted twice.
			if ((q.Z - z) * (p.Z - z) < 0)
			{
				var v = MathUtil.Interpolate(q.R, p.R, MathUtil.GetInterpolationRatio(q.Z, p.Z, z));
				r = double.IsNaN(r) ? v : Math.Max(r, v);
			}
		}
		return r;
	}

	/// <summary>三角形群の Z 軸回りの外形 (最小 Z から最大 Z まで sampleCount 段の各高さでの最大半径)</summary>
	public static List<PairZr> GetRadialEnvelope(IEnumerable<tri3d_t> tris, int sampleCount)
	{
		var list = tris.ToList();
		double zMin = double.PositiveInfinity, zMax = double.NegativeInfinity;
		foreach (var t in list)
			for (int k = 0; k < 3; k++) { zMin = Math.Min(zMin, t[k].z); zMax = Math.Max(zMax, t[k].z); }
		var result = new List<PairZr>(sampleCount);
		if (list.Count == 0) return result;
		for (int s = 0; s < sampleCount; s++)
		{
			// One sample uses zMin only; otherwise the samples run evenly from zMin to zMax, both
			// ends included.
			double z = sampleCount == 1 ? zMin : MathUtil.Interpolate(zMin, zMax, (double)s / (sampleCount - 1));
			// r starts at 0, so a height that no edge reaches gets radius 0.
			double r = 0;
			foreach (var t in list)
				for (int k = 0; k < 3; k++)
				{
					vec3d_t a = t[k], b = t[(k + 1) % 3];
					if (a.z == z) r = Math.Max(r, a.XY.Length);
					if ((a.z - z) * (b.z - z) < 0)
						r = Math.Max(r, vec3d_t.Interpolate(a, b, (z - a.z) / (b.z - a.z)).XY.Length);
				}
			result.Add(new PairZr(z, r));
		}
		return result;
	}
}
