namespace Hi.Geom;

/// <summary>
/// <see cref="Stl"/> を取り出せるもの
/// </summary>
public interface IGetStl
{
	Stl GetStl();
}
