/*
 * Power-of-two flags that combine; for example, Substraction | MillingForceLuggage gives 5.
 */
using System;

namespace Hi.MachiningSteps
{
	[Flags]
	public enum StepLuggageKinds
	{
		None = 0,
		Substraction = 1,
		LayerMillingEngagement = 2,
		MillingForceLuggage = 4,
		ChipTruncation = 8
	}
}
