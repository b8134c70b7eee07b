/*
 * Warning code whose None is zero, the value a default field takes.
 */
namespace Hi.MachiningProcs
{
	public enum SpindleSpeedCacheWarning
	{
		None = 0,
		ContinuousConditionNotSet
	}
}
