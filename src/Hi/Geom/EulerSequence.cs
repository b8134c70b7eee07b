namespace Hi.Geom;

/// <summary>
/// オイラー角の回転順
/// </summary>
public enum EulerSequence
{
	/// <summary>X, Y, Z の順に固定軸回りに回す (<c>Rx * Ry * Rz</c>)</summary>
	Xyz,
}
