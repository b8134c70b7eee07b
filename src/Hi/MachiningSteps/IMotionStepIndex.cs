/*
 * Exposes a read-only integer step index.
 */
namespace Hi.MachiningSteps
{
	public interface IMotionStepIndex
	{
		int StepIndex { get; }
	}
}
