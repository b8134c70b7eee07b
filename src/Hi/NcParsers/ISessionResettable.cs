/*
 * One parameterless hook, OnSessionReset, that returns nothing.
 */
namespace Hi.NcParsers
{
	public interface ISessionResettable
	{
		void OnSessionReset();
	}
}
