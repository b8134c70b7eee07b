/*
 * Static wrappers that forward motion-geometry queries to native functions. They cover
 * collinearity tests on points and transforms, a linear ratio of three vectors, interpolation of a
 * matrix toward a target point or normal, and blending between two matrices. Arguments are passed
 * by readonly reference. The boolean methods treat any nonzero native result as true.
 */
using System.Collections.Generic;
using Hi.Geom;
using App.Motion;

namespace Hi.Motion
{
    public static class MotionUtil
    {
        /// <summary>
        /// linearGap is forwarded unchanged to the native test, and 0.9999999 is used when the
        /// caller omits it.
        /// </summary>
        public static bool IsMcLinear(dvec3d_t mc0,
                                      dvec3d_t mc1,
                                      dvec3d_t mc2,
                                      double linearGap = 0.9999999) =>
            NativeMotionApi.MotionUtilIsMcLinear(in mc0, in mc1, in mc2, linearGap) != 0;

        public static double GetLinearRatio(vec3d_t v0,
                                            vec3d_t v1,
                                            vec3d_t v2) =>
            NativeMotionApi.MotionUtilGetLinearRatio(in v0, in v1, in v2);

        /// <summary>
        /// The result is exactly the native translation-or-identity check on the two matrices, with
        /// nonzero mapped to true.
        /// </summary>
        internal static bool AreTransformsCoincident(mat4d_t m0,
                               mat4d_t m1) =>
            NativeMotionApi.MotionUtilIsTranslationOrIdentity(in m0, in m1) != 0;

        internal static bool AreTransformsCollinear(mat4d_t m0,
                               mat4d_t m1,
                               mat4d_t m2) =>
            NativeMotionApi.MotionUtilIsLinear(in m0, in m1, in m2) != 0;

        /// <summary>
        /// The returned sequence is whatever the native interpolation produces, starting from
        /// clMat0 toward targetCl.
        /// </summary>
        public static IEnumerable<mat4d_t>
            InterpolateClMat(mat4d_t clMat0,
                             dvec3d_t targetCl) =>
            NativeMotionApi.InterpolateClMats(in clMat0, in targetCl);

        public static IEnumerable<mat4d_t>
            InterpolateClRotMatByClNormal(mat4d_t clMat0,
                                          vec3d_t targetClNormal) =>
            NativeMotionApi.InterpolateClRotMatsByClNormal(in clMat0, in targetClNormal);

        public static mat4d_t Interpolation(mat4d_t m0,
                                            mat4d_t m1,
                                            double alpha)
        {
            // The native call fills result through the out parameter, and that value is returned
            // as-is.
            NativeMotionApi.MotionUtilInterpolation(in m0, in m1, alpha, out var result);
            return result;
        }
    }
}
