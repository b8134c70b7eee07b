/*
 * Two needs, with Capability at 0 and SpeedCache at 1.
 */
namespace Hi.MachiningSteps
{
	public enum SpindleCapabilityNeed
	{
		Capability,
		SpeedCache
	}
}
