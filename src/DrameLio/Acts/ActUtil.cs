/*
 * Works out how many interpolation steps a motion needs and creates those steps. A distance is
 * divided by a resolution, and ToStepNum clamps and rounds the result up. GetStepNum keeps the
 * largest of the rotary-axis count and either the duration-based count or the tool-tip travel
 * count. GetClSteps then samples an act's CL path at that many evenly spaced parameters.
 */
using Hi.Geom;
using DrameLio.Xyzabc;
using System;
using System.Collections.Generic;
using Hi.Cbtr;
using Hi.Common;
using Hi.CutterLocations.ClPath;
using DrameLio.MachiningMotionResolutionUtils;

namespace DrameLio.Acts;

public static class ActUtil {

    public const int MaxStepNumPerAct = 4000000;

    /// <summary>
    /// NaN, zero and negative quotients give 0, and quotients at or above MaxStepNumPerAct give the
    /// cap. All others are rounded up, so 2.1 gives 3.
    /// </summary>
    public static int ToStepNum(double stepQuotient) {
        if (double.IsNaN(stepQuotient) || stepQuotient <= 0)
            return 0;
        if (stepQuotient >= MaxStepNumPerAct)
            return MaxStepNumPerAct;
        return (int)Math.Ceiling(stepQuotient);
    }

    /// <summary>
    /// Only raises stepNum and never lowers it. For example, 1.0 mm of tip travel at a 0.3 mm
    /// resolution gives 3.33, which rounds up to 4. That replaces a current 2 but leaves a current
    /// 5.
    /// </summary>
    public static void UpdateStepNumByCl(
        dvec3d_t mcXyzabc0,
        dvec3d_t mcXyzabc1,
        IMachineKinematics coordinateConverter,
        double compensationHeight,
        double linearResolution_mm,
        ref int stepNum) {

        int stepNumByCl = ToStepNum(GetToolTipTravel(
            mcXyzabc0,
            mcXyzabc1,
            coordinateConverter,
            compensationHeight) / linearResolution_mm);

        if (stepNum < stepNumByCl)
            stepNum = stepNumByCl;
    }

    /// <summary>
    /// Converts both machine positions to point-and-normal form and moves each point back along its
    /// normal by compensationHeight. The result is the straight distance between the two offset
    /// points, so a rotation alone still gives travel.
    /// </summary>
    public static double GetToolTipTravel(
        dvec3d_t mcXyzabc0,
        dvec3d_t mcXyzabc1,
        IMachineKinematics coordinateConverter,
        double compensationHeight) {

        dvec3d_t pnXyzijk0 = coordinateConverter.McToPn(mcXyzabc0);
        dvec3d_t pnXyzijk1 = coordinateConverter.McToPn(mcXyzabc1);
        vec3d_t pt0 = pnXyzijk0.Point - pnXyzijk0.Normal * compensationHeight;
        vec3d_t pt1 = pnXyzijk1.Point - pnXyzijk1.Normal * compensationHeight;
        return (pt1 - pt0).Length;
    }

    /// <summary>
    /// Raises stepNum to the count for |big| divided by resolution, never lowering it.
    /// </summary>
    private static void tryUpdateByResolution(double resolution, double big, ref int stepNum) {
        int layer = ToStepNum(Math.Abs(big) / resolution);
        if (stepNum < layer)
            stepNum = layer;
    }

    /// <summary>
    /// The rotary count always takes part. The duration-based count is used only when it is
    /// positive; otherwise the tool-tip travel count is used. The two are never combined.
    /// </summary>
    public static int GetStepNum(
        SeqPair<dvec3d_t> mcSeq,
        IMachineKinematics coordinateConverter,
        double toolHeightForComputingStepNum,
        IMachiningMotionResolution ncResolution,
        TimeSpan duration) {

        dvec3d_t delta = (mcSeq.cur - mcSeq.pre).GetEachValueAbs();
        int res = 0;

        bool hasMotion = false;
        // Checks the three Normal components of the absolute delta against
        // RotaryAxisResolution_rad, skipping NaN. Only these components set hasMotion, so a change
        // confined to the Point part leaves byDuration null.
        for (int i = 0; i < 3; i++) {
            double big = delta.Normal.At(i);
            if (double.IsNaN(big))
                continue;
            if (big > 0) {
                hasMotion = true;
            }
            tryUpdateByResolution(ncResolution.RotaryAxisResolution_rad, big, ref res);
        }

        // Without kinematics the travel is NaN, and the linear fallback below is skipped.
        double toolTipTravel = coordinateConverter == null
            ? double.NaN
            : GetToolTipTravel(mcSeq.pre, mcSeq.cur, coordinateConverter, toolHeightForComputingStepNum);

        int? byDuration = hasMotion
            ? ncResolution.GetStepNumByDuration(duration, toolTipTravel)
            : null;

        if (byDuration != null && byDuration is { } byDurationV && byDurationV > 0)
            res = Math.Max(res, byDurationV);
        else if (!double.IsNaN(toolTipTravel)) {
            res = Math.Max(res, ToStepNum(toolTipTravel / ncResolution.LinearResolution_mm));
        }

        return res;
    }

    /// <summary>
    /// The y change of the program polar coordinates is checked against RotaryResolution_rad and
    /// the whole delta length against LinearResolution_mm. The larger count wins.
    /// </summary>
    public static int GetStepNumOnPolarInterpolationMode(SeqPair<vec3d_t> programPolarXczSeq, IMachiningMotionResolution ncResolution) {
        int res = 0;
        vec3d_t deltaXyz = SeqPairUtil.Delta(programPolarXczSeq);
        tryUpdateByResolution(ncResolution.RotaryResolution_rad, Math.Abs(deltaXyz.y), ref res);
        tryUpdateByResolution(ncResolution.LinearResolution_mm, deltaXyz.Length, ref res);
        return res;
    }

    /// <summary>
    /// Yields stepNum steps at t = i/stepNum for i from 1 to stepNum, so t = 0 is left out and the
    /// last step lands on t = 1. With 4 steps and 2 s, t is 0.25, 0.5, 0.75 and 1, with 0.5 s each.
    /// </summary>
    public static IEnumerable<ActClStep> GetClSteps(
        this IActClMove actClMove,
        int stepNum,
        IMachiningMotionResolution ncResolution) {

        if (stepNum == 0)
            yield break;

        // An act without IActDuration gives every step a zero duration.
        TimeSpan duration = (actClMove as IActDuration)?.ActDuration ?? TimeSpan.Zero;
        TimeSpan stepDuration = duration / stepNum;
        
        IClPath clPath = actClMove.GetClPath();
        for (int i = 1; i <= stepNum; i++) {
            double stepT = i / (double)stepNum;
            yield return new ActClStep(clPath.At(stepT), stepDuration);
        }
    }
}
