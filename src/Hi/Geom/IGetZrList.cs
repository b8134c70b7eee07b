namespace Hi.Geom;

/// <summary>
/// 回転断面の点列を持つもの
/// </summary>
public interface IGetZrList
{
	List<PairZr> GetZrList();
}
