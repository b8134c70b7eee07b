namespace Hi.Geom;

/// <summary>
/// 幾何を属性に持つもの
/// </summary>
public interface IGeomProperty
{
	IGetStl Geom { get; set; }
}
