namespace Hi.Geom;

/// <summary>
/// 回転断面の点列の供給元を持つもの
/// </summary>
public interface IZrListSourceProperty
{
	Func<IGetZrList> ZrListSource { get; set; }
}
