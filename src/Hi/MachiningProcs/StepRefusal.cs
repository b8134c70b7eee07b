/*
 * Refusal reasons; LeaseStopped aliases LeaseEnded (3), so LeaseStepsExhausted is 4.
 */
namespace Hi.MachiningProcs
{
	public enum StepRefusal
	{
		None = 0,
		CapReached,
		LeaseExpired,
		LeaseEnded,
		LeaseStopped = LeaseEnded,
		LeaseStepsExhausted,
		QuotaExhausted
	}
}
