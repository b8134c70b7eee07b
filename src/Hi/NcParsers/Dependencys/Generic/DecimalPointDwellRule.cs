/*
 * Three dwell rules, with Seconds at 0 as the default.
 */
namespace Hi.NcParsers.Dependencys.Generic
{
	public enum DecimalPointDwellRule
	{
		Seconds,
		WholeMilliseconds,
		Alarm
	}
}
