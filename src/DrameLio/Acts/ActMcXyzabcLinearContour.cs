/*
 * Splits a straight move between two machine XYZABC poses, McSeq.pre to McSeq.cur, into equal-time
 * steps. Both entry points go through ActBuilders.BuildXyzabcSteps with a getter for
 * MachineKinematics and a deferred call to Get. Only the interface version passes a resolution
 * state. ToNativeParams packs the two poses and whether kinematics is present into a native block.
 */
using System.Diagnostics.CodeAnalysis;
using App.Localization;
using App.Motion;
using App.Selection;
using Hi.Common;
using Hi.Geom;
using DrameLio.MachiningMotionResolutionUtils;
using DrameLio.Xyzabc;

namespace DrameLio.Acts;

/// <summary>
/// an act of machining with a linear contour programmed in machine coordinate system
/// </summary>
public class ActMcXyzabcLinearContour : IActDuration, IActMcXyzabcContour, IMcXyzabcStepSource
{
  public SeqPair<dvec3d_t> McSeq { get; set; }
  public TimeSpan ActDuration { get; set; }
  /// <summary>
  /// May be null. It is given to the step count and the builder, and ToNativeParams records whether
  /// it is present as 1 or 0.
  /// </summary>
  public IMachineKinematics? MachineKinematics { get; set; }

  public ActMcXyzabcLinearContour(SeqPair<dvec3d_t> mcSeq, TimeSpan duration, IMachineKinematics? coordinateConverter)
  {
    this.McSeq = mcSeq;
    this.ActDuration = duration;
    this.MachineKinematics = coordinateConverter;
  }

  public IEnumerable<ActMcXyzabcStep> GetActMcXyzabcSteps(IMachiningMotionResolution ncResolution, double spindleMountToToolTipLength,
        Action<object> coordinateConversionFailedAction)
  {
    return ActBuilders.BuildXyzabcSteps(this, () => MachineKinematics, false, null, ncResolution, spindleMountToToolTipLength,
      coordinateConversionFailedAction, () => Get(ncResolution, spindleMountToToolTipLength, coordinateConversionFailedAction), null);
  }

  IEnumerable<ActMcXyzabcStep> IMcXyzabcStepSource.GenerateMcXyzabcSteps(IMachiningMotionResolution ncResolution, double spindleMountToToolTipLength,
        Action<object> coordinateConversionFailedAction, ResolutionState resolutionState)
  {
    return ActBuilders.BuildXyzabcSteps(this, () => MachineKinematics, false, null, ncResolution, spindleMountToToolTipLength,
      coordinateConversionFailedAction, () => Get(ncResolution, spindleMountToToolTipLength, coordinateConversionFailedAction), resolutionState);
  }

  IEnumerable<ActMcXyzabcStep> Get(IMachiningMotionResolution ncResolution, double spindleMountToToolTipLength,
        Action<object> coordinateConversionFailedAction)
  {
    // The count depends on both endpoints, the kinematics, the tool length, the resolution and the
    // duration.
    var stepNum = ActUtil.GetStepNum(McSeq, MachineKinematics, spindleMountToToolTipLength, ncResolution, ActDuration);
    // Zero steps yields nothing and avoids dividing the duration by zero.
    if (stepNum == 0) yield break;
    TimeSpan timeStep = ActDuration / stepNum;
    for (int i = 1; i <= stepNum; ++i)
    {
      // With stepNum 4 the fractions are 0.25, 0.5, 0.75 and 1, so the pre pose is not emitted and
      // the last step is McSeq.cur.
      var mcXyzabc = MathUtil.InterpolateWithinBoundary(McSeq.pre, McSeq.cur, 1.0 * i / stepNum);
      yield return new ActMcXyzabcStep(
        mcXyzabc, timeStep);
    }
  }

  internal CoreInterop.ExpansionAct ToNativeParams()
  {
    // Slot 0 of Points holds pre and slot 1 holds cur.
    CoreInterop.ExpansionAct act = ActConverter.CreateBlock(ProfileCode.Option35, ActDuration.Ticks);
    UnsafeSpans.AsRef<CoreInterop.DVec3Buffer, dvec3d_t>(ref act.Points) = this.McSeq.pre;
    UnsafeSpans.RefAtOffset<CoreInterop.DVec3Buffer, dvec3d_t>(ref act.Points, 1) = this.McSeq.cur;
    act.ActPriority = this.MachineKinematics != null ? 1 : 0;
    return act;
  }

  #region ToString

  public override string ToString()
  {
    return $"{StringTable.acf()}{StringTable.ga()}{McSeq.pre.ToString(StringTable.CachedString943()).PadRight(26)}{StringTable.CachedText96()}{McSeq.cur.ToString(StringTable.CachedString943()).PadRight(26)}{StringTable.CachedText96()}" +
           $"{ActDuration}{StringTable.CachedText110()}";
  }
  #endregion ToString

}
