/*
 * Yields ActMcXyzabcStep values from a resolution and a state, and also receives a double and an
 * Action<object> callback.
 */
using System;
using System.Collections.Generic;
using DrameLio.Acts;
using DrameLio.MachiningMotionResolutionUtils;

namespace App.Motion
{
	internal interface IMcXyzabcStepSource
	{
		IEnumerable<ActMcXyzabcStep> GenerateMcXyzabcSteps(IMachiningMotionResolution resolution, double value, Action<object> callback, ResolutionState state);
	}
}
