namespace Hi.Geom;

/// <summary>
/// 回転断面の点 (高さ Z と半径 R)
/// </summary>
public class PairZr
{
	public double Z { get; }
	public double R { get; }

	public PairZr(double z, double r) { Z = z; R = r; }

	/// <summary>高さ Z の半径 R の円周上の点 (始点と終点は同じ点、n + 1 個)</summary>
	public IEnumerable<vec3d_t> GenCircle(int n)
	{
		for (int i = 0; i <= n; i++)
		{
			double a = 2 * Math.PI * (i % n) / n;
			yield return new vec3d_t(R * Math.Cos(a), R * Math.Sin(a), Z);
		}
	}

	public override string ToString() => FormattableString.Invariant($"Z={Z}, R={R}");
}
