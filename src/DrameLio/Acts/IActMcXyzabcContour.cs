/*
 * An act that yields ActMcXyzabcStep items from a motion resolution, a spindle-mount-to-tool-tip
 * length and a callback for failed coordinate conversions.
 */
using DrameLio.MachiningMotionResolutionUtils;

namespace DrameLio.Acts;

public interface IActMcXyzabcContour : IAct
{
  IEnumerable<ActMcXyzabcStep> GetActMcXyzabcSteps(
    IMachiningMotionResolution ncResolution,
    double spindleMountToToolTipLength,
    Action<object> coordinateConversionFailedAction);
}
