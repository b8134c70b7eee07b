namespace Hi.Geom;

/// <summary>
/// 掃引体を作れるもの
/// </summary>
public interface IGetSweptable
{
	/// <param name="fractionTolerance">掃引体の許容偏差 (mm)</param>
	Sweptable GetSweptable(double fractionTolerance);
}
