/*
 * Expands a spiral move given in polar program coordinates into timed machine XYZABC steps. Both
 * step entry points hand ActBuilders.BuildXyzabcSteps a deferred call to Get, and only the
 * interface version passes a resolution state. Get asks ActMcXyzSpiralContour for the spiral's
 * geometry and picks a step count from the linear and rotary resolutions. For each step it
 * interpolates a polar pose, turns it into X, C and Z with C following on from the previous step,
 * and composes machine coordinates over the starting pose. ToNativeParams packs the same fields
 * into a native block.
 */
using App.Localization;
using App.Motion;
using App.Selection;
using Hi.Geom;
using DrameLio.Args;
using DrameLio.MachiningMotionResolutionUtils;
using DrameLio.Xyzabc;

namespace DrameLio.Acts;

/// <summary>
/// an act of machining with a spiral contour programmed in machine coordinate system in polar coordinates
/// </summary>
public class ActMcPolarSpiralContour : IActDuration, IActMcXyzabcContour, IMcXyzabcStepSource
{
    /// <summary>
    /// Starting machine pose: its Normal seeds the first rotary value, and both parts are passed as
    /// the base when each step's point and ABC are composed.
    /// </summary>
    dvec3d_t _preMcXyzabc_rad;
    public vec3d_t ProgramPolarBegin { get; set; }
    public vec3d_t ProgramPolarEnd { get; set; }
    public vec3d_t ProgramPolarCenterOnBeginPlane { get; set; }
    public vec3d_t CenterNormal { get; set; }
    public int AdditionalCircleNum { get; set; }
    public TimeSpan ActDuration { get; set; }
    /// <summary>
    /// Added to the Z of every composed step; it is not added to the poses kept in lastMcXyzabc.
    /// </summary>
    double _zCoordinateOffset;
    /// <summary>
    /// Picks, through PolarPairDef.FromMode, which axes make up the polar pair; the default is XC.
    /// </summary>
    readonly PolarModeDirEnum _polarDir;

    internal dvec3d_t GetPreMcXyzabcRad() => _preMcXyzabc_rad;

    internal double GetZCoordinateOffset() => _zCoordinateOffset;

    public PolarModeDirEnum PolarDir => _polarDir;

    public ActMcPolarSpiralContour(dvec3d_t preMcXyzabc_rad, vec3d_t programPolarBegin, vec3d_t programPolarEnd,
      vec3d_t programPolarCenterOnBeginPlane, vec3d_t centerNormal, int additionalCircleNum, TimeSpan duration,
      double zCoordinateOffset, PolarModeDirEnum polarDir = PolarModeDirEnum.XC)
    {
      _preMcXyzabc_rad = preMcXyzabc_rad;
      ProgramPolarBegin = programPolarBegin;
      ProgramPolarEnd = programPolarEnd;
      ProgramPolarCenterOnBeginPlane = programPolarCenterOnBeginPlane;
      CenterNormal = centerNormal;
      AdditionalCircleNum = additionalCircleNum;
      ActDuration = duration;
      _zCoordinateOffset = zCoordinateOffset;
      _polarDir = polarDir;
    }

    public IEnumerable<ActMcXyzabcStep> GetActMcXyzabcSteps(IMachiningMotionResolution ncResolution, double spindleMountToToolTipLength,
      Action<object> coordinateConversionFailedAction)
    {
      // No kinematics getter is passed, unlike the linear contour; Get sits in a lambda, so it
      // runs only when the builder calls it.
      return ActBuilders.BuildXyzabcSteps(this, null, false, null, ncResolution, spindleMountToToolTipLength,
        coordinateConversionFailedAction, () => Get(ncResolution, spindleMountToToolTipLength, coordinateConversionFailedAction), null);
    }

    IEnumerable<ActMcXyzabcStep> IMcXyzabcStepSource.GenerateMcXyzabcSteps(IMachiningMotionResolution ncResolution, double spindleMountToToolTipLength,
      Action<object> coordinateConversionFailedAction, ResolutionState resolutionState)
    {
      return ActBuilders.BuildXyzabcSteps(this, null, false, null, ncResolution, spindleMountToToolTipLength,
        coordinateConversionFailedAction, () => Get(ncResolution, spindleMountToToolTipLength, coordinateConversionFailedAction), resolutionState);
    }

    internal CoreInterop.ExpansionAct ToNativeParams()
    {
      // Normals carries four vectors in the order begin, end, center and center normal, and
      // unrelated slots hold the rest: ActKind holds the polar mode, ActPriority the extra circle
      // count and Feedrate the Z offset.
      CoreInterop.ExpansionAct act = ActConverter.CreateBlock(ProfileCode.Option38, ActDuration.Ticks);
      UnsafeSpans.AsRef<CoreInterop.DVec3Buffer, dvec3d_t>(ref act.Points) = GetPreMcXyzabcRad();
      UnsafeSpans.AsRef<CoreInterop.Vec3Buffer, vec3d_t>(ref act.Normals) = ProgramPolarBegin;
      UnsafeSpans.RefAtOffset<CoreInterop.Vec3Buffer, vec3d_t>(ref act.Normals, 1) = ProgramPolarEnd;
      UnsafeSpans.RefAtOffset<CoreInterop.Vec3Buffer, vec3d_t>(ref act.Normals, 2) = ProgramPolarCenterOnBeginPlane;
      UnsafeSpans.RefAtOffset<CoreInterop.Vec3Buffer, vec3d_t>(ref act.Normals, 3) = CenterNormal;
      act.ActKind = (int)PolarDir;
      act.ActPriority = AdditionalCircleNum;
      act.Feedrate = GetZCoordinateOffset();
      return act;
    }

    #region ToString

    public override string ToString()
    {
      return $"{StringTable.acd()}{StringTable.ga()}{ProgramPolarBegin.ToString(StringTable.CachedString943()).PadRight(26)}{StringTable.CachedText96()}" +
             $"{ProgramPolarEnd.ToString(StringTable.CachedString943()).PadRight(26)}{StringTable.acE()}{ProgramPolarCenterOnBeginPlane.ToString(StringTable.CachedString943())}{StringTable.ace()}" +
             $"{CenterNormal.ToString(StringTable.CachedString976())}{StringTable.acF()}{AdditionalCircleNum}{StringTable.CachedText96()}{ActDuration}{StringTable.CachedText110()}";
    }
    #endregion ToString

    IEnumerable<ActMcXyzabcStep> Get(IMachiningMotionResolution ncResolution, double spindleMountToToolTipLength, Action<object> coordinateConversionFailedAction)
    {
      ActMcXyzSpiralContour.GetDerivative(ProgramPolarBegin, ProgramPolarEnd, ProgramPolarCenterOnBeginPlane, CenterNormal, AdditionalCircleNum,
        out var programPolarCenter, out var halfWholeAngle_rad, out var wholeRadius_rad, out var normalOfBeginPlane, out var wholeAngle_rad, out var programLength_mm);
      // The step count is the larger of path length over linear resolution and total angle over
      // rotary resolution. For example, 10 mm at 0.01 mm gives about 1000 and 6.28 rad at 0.01 rad
      // about 628, so about 1000 steps are used.
      int stepNum1 = ActUtil.ToStepNum((programLength_mm) / ncResolution.LinearResolution_mm);
      int stepNum2 = ActUtil.ToStepNum(wholeAngle_rad / ncResolution.RotaryResolution_rad);
      var stepNum = Math.Max(stepNum1, stepNum2);
      // Zero steps yields no steps and also keeps the duration from being divided by zero.
      if (stepNum == 0) yield break;
      TimeSpan timeStep = ActDuration / stepNum;

      var startRadiusVector = ActMcXyzSpiralContour.NormalizeOrZero(programPolarCenter);
      var polarPair = PolarPairDef.FromMode(PolarDir);
      // The conversion for the first step is seeded with the program begin and with the rotary
      // value read from the starting ABC.
      vec3d_t lastMcXyzabc = ProgramPolarBegin;
      double lastC_rad = polarPair.GetRotary_rad(GetPreMcXyzabcRad().Normal);
      // Fractions run from 1/stepNum up to 1, so the start pose is never emitted and the last step
      // lands on ProgramPolarEnd.
      for (int i = 1; i <= stepNum; ++i)
      {
        var xcz = ActMcXyzSpiralContour.InterpolatePose(ProgramPolarBegin, ProgramPolarEnd, ProgramPolarCenterOnBeginPlane, CenterNormal,
          startRadiusVector, halfWholeAngle_rad, wholeRadius_rad, normalOfBeginPlane, wholeAngle_rad, (double)i / stepNum);
        // Y of the result holds C in radians, chosen relative to lastC_rad so that the rotary axis
        // stays continuous.
        var xczStep = MechNcUtil.GetNoInterpolationOrdinaryProgramXcz_rad(xcz, lastC_rad, lastMcXyzabc);
        yield return new ActMcXyzabcStep(
          new dvec3d_t(polarPair.ComposePoint(xczStep.X, xczStep.Z + GetZCoordinateOffset(), GetPreMcXyzabcRad().Point),
            polarPair.ComposeAbc(xczStep.Y, GetPreMcXyzabcRad().Normal)), timeStep);
        // The raw interpolated pose is kept, not the converted or offset one, so that it matches
        // what InterpolatePose returns.
        lastMcXyzabc = xcz;
        lastC_rad = xczStep.Y;
      }
    }
}
