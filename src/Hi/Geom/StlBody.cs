namespace Hi.Geom;

/// <summary>
/// <see cref="Stl"/> とその供給元
/// </summary>
public class StlBody
{
	public Stl Stl { get; }
	public IGetStl Source { get; }

	public StlBody(Stl stl, IGetStl source) { Stl = stl; Source = source; }
}
