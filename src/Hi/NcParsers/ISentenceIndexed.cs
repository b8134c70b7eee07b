/*
 * Exposes a read-only integer SentenceIndex.
 */
namespace Hi.NcParsers
{
	public interface ISentenceIndexed
	{
		int SentenceIndex { get; }
	}
}
