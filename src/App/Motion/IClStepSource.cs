/*
 * One method maps an IMachiningMotionResolution and a ResolutionState to a sequence of ActClStep.
 */
using System.Collections.Generic;
using DrameLio.Acts;
using DrameLio.MachiningMotionResolutionUtils;

namespace App.Motion
{
	internal interface IClStepSource
	{
		IEnumerable<ActClStep> GenerateClSteps(IMachiningMotionResolution resolution, ResolutionState state);
	}
}
