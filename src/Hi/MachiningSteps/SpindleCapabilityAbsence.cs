/*
 * Five absence codes, None being first and therefore the default.
 */
namespace Hi.MachiningSteps
{
	public enum SpindleCapabilityAbsence
	{
		None,
		NotSet,
		FileUnreadable,
		NoContinuousCondition,
		CacheNotBuilt
	}
}
