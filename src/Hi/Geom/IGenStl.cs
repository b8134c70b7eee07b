using Hi.Geom.Resolution;

namespace Hi.Geom;

/// <summary>
/// 分解能を指定して <see cref="Stl"/> を作れるもの
/// </summary>
public interface IGenStl
{
	Stl GenStl(IPolarResolution2d resolution);
}
