/*
 * Five outcomes: NoChange is explicitly zero, and the rest are numbered 1 through 4.
 */
namespace Hi.MachiningProcs
{
	public enum StepPhysicsRecomputeOutcome
	{
		NoChange = 0,
		Done,
		NeedsReplay,
		Refused,
		Canceled
	}
}
