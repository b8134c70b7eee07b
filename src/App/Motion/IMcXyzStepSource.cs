/*
 * Has the same shape as the CL step source, but yields ActMcXyzStep values from a resolution and a
 * state.
 */
using System.Collections.Generic;
using DrameLio.Acts;
using DrameLio.MachiningMotionResolutionUtils;

namespace App.Motion
{
	internal interface IMcXyzStepSource
	{
		IEnumerable<ActMcXyzStep> GenerateMcXyzSteps(IMachiningMotionResolution resolution, ResolutionState state);
	}
}
