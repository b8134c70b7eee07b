namespace Hi.NcParsers
{
	/// <summary>
	/// 携带数控语句及其序号的对象。
	/// </summary>
	public interface ISentenceCarrier : IGetSentence, ISentenceIndexed
	{
	}
}
