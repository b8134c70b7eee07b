using Hi.Geom.Resolution;

namespace Hi.Geom;

/// <summary>
/// 要素ごとの <see cref="StlBody"/> を作れる複合幾何
/// </summary>
public interface IGenStlBodies
{
	IEnumerable<StlBody> GenStlBodies(IPolarResolution2d resolution);
}
