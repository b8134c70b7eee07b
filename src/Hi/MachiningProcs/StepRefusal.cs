namespace Hi.MachiningProcs
{
	public enum StepRefusal
	{
		None = 0,
		CapReached,
		LeaseExpired,
		LeaseEnded,
		LeaseStepsExhausted,
		QuotaExhausted
	}
}
