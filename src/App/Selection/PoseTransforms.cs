/*
 * Thin static wrappers that pass points, pose matrices and directions to NativeMotionApi
 * milling-motion utilities and return the native out results. The methods hold no state and can be
 * called in any order.
 */
using System;

using App.Motion;
using Hi.Common;
using Hi.Geom;

namespace App.Selection;

internal static class PoseTransforms
{
    public static mat4d_t MatrixFromPoint(dvec3d_t point)
    {
        NativeMotionApi.MillingMotionUtilGetMinimumOrientationMat4d(in point, out mat4d_t result);
        return result;
    }

    public static mat4d_t ApplyOffsetToMatrix(dvec3d_t point, mat4d_t previous)
    {
        NativeMotionApi.MillingMotionUtilGetMinimumOrientationMat4dByPre(in point, in previous, out mat4d_t result);
        return result;
    }

    /// <summary>
    /// The native result is a NativeMotionApi.OrthogonalAxisAngle struct, so its Direction and
    /// Angle are repackaged into an AxisAngle4d for callers.
    /// </summary>
    internal static AxisAngle4d AxisAngleFromMatrixAndDirection(mat4d_t mat, vec3d_t direction)
    {
        NativeMotionApi.MillingMotionUtilGetDirectionOrthogonalAxisAngle(in mat, in direction, out NativeMotionApi.OrthogonalAxisAngle axisAngle);
        return new AxisAngle4d(axisAngle.Direction, axisAngle.Angle);
    }

    [Obsolete("use GetDirectionOrthogonalAxisAngle or ClMilling valve instead. This function does not manage pure downward motion.")]
    public static SeqPair<mat4d_t> DeltaSeqPair(SeqPair<mat4d_t> pair)
    {
        // Both matrices of the pair go into one native call, and both outputs come back together
        // as a new pair.
        NativeMotionApi.MillingMotionUtilGetMovingDirectionOrthogonalMat4dSeq(in pair.pre, in pair.cur, out mat4d_t pre, out mat4d_t cur);
        return new SeqPair<mat4d_t>(pre, cur);
    }

    public static mat4d_t ComposeMatrices(mat4d_t first, mat4d_t second)
    {
        // The first and second arguments reach the native compose call in the order given.
        NativeMotionApi.MotionUtilCompose(in first, in second, out mat4d_t result);
        return result;
    }

    public static SeqPair<mat4d_t> InterpolateSeqPair(SeqPair<mat4d_t> pair, double ratio)
    {
        // The ratio is forwarded unchanged, and the native call returns a new pre and cur matrix
        // pair.
        NativeMotionApi.MillingMotionUtilGetToothSeqOnToolRunningCoordinate(in pair.pre, in pair.cur, ratio, out mat4d_t pre, out mat4d_t cur);
        return new SeqPair<mat4d_t>(pre, cur);
    }
}
