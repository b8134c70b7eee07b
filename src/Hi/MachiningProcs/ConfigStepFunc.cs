/*
 * A callback that takes a MachiningStep and an argument and returns an object.
 */
namespace Hi.MachiningProcs
{
	public delegate object ConfigStepFunc(Hi.MachiningSteps.MachiningStep millingStep, object arg);
}
