/*
 * Geometry helpers for tool motion. They include collinearity tests for three machine-coordinate
 * points, checks that two tool matrices differ only by translation, and lazy generators that split
 * a tool pose change into rotation steps of at most 20°.
 */
using System.Runtime.CompilerServices;
using Hi.Geom;

namespace NormeTo;

public static class MotionUtil
{
    /// <summary>
    /// Each normal component that is not NaN on mc1 must match exactly on mc0 and mc2, and NaN
    /// components are not compared. The points then pass when the squared cosine between the two
    /// segments exceeds linearGap.
    /// </summary>
    public static bool IsMcLinear(DVec3d mc0, DVec3d mc1, DVec3d mc2, double linearGap = 0.9999999)
    {
        if (!double.IsNaN(mc1.Normal.X))
        {
            if (mc0.Normal.X != mc1.Normal.X || mc2.Normal.X != mc1.Normal.X)
                return false;
        }

        if (!double.IsNaN(mc1.Normal.Y))
        {
            if (mc0.Normal.Y != mc1.Normal.Y || mc2.Normal.Y != mc1.Normal.Y)
                return false;
        }

        if (!double.IsNaN(mc1.Normal.Z))
        {
            if (mc0.Normal.Z != mc1.Normal.Z || mc2.Normal.Z != mc1.Normal.Z)
                return false;
        }

        return GetLinearRatio(mc0.Point, mc1.Point, mc2.Point) > linearGap;
    }

    /// <summary>
    /// Returns the squared cosine of the angle between v0→v1 and v1→v2, so a reversal also gives 1.
    /// A zero-length segment gives NaN, which fails every comparison.
    /// </summary>
    public static double GetLinearRatio(Vec3d v0, Vec3d v1, Vec3d v2)
    {
        Vec3d v01 = v1 - v0;
        Vec3d v12 = v2 - v1;
        double dot = v01.Dot(v12);
        return dot * dot / (v01.LengthSquare * v12.LengthSquare);
    }


    internal static bool ClMatsToGodTilt(Mat4d clMat, Mat4d godToolMat)
    {
        Mat4d clInv = clMat.GetInverse();
        Mat4d mul1  = godToolMat * clInv;

        return (!mul1.IsRotate);
    }

    /// <summary>
    /// True when neither relative transform rotates and their translations are parallel or opposite
    /// (squared cosine above 0.99). A zero translation makes the ratio NaN, which also passes.
    /// </summary>
    internal static bool ClMatsToGodTilt(Mat4d clMat, Mat4d godToolMat, Mat4d clMat2)
    {
        Mat4d inv = clMat.GetInverse();
        Mat4d mul = godToolMat * inv;

        if (mul.IsRotate)
            return false;

        Mat4d inv2 = godToolMat.GetInverse();
        Mat4d mul2 = clMat2 * inv2;
        if (mul2.IsRotate)
            return false;

        var dot = mul.Trans.Dot(mul2.Trans);

        var dotValue = (dot * dot / (mul.Trans.LengthSquare * mul2.Trans.LengthSquare));
        return double.IsNaN(dotValue) || dotValue > 0.99;
    }


    public static IEnumerable<Mat4d> InterpolateClMat(Mat4d clMat0, DVec3d targetCl)
    {
        var ln = clMat0.Pn.Normal.GetRadian(targetCl.Normal);

        var lnCross = clMat0.Pn.Normal.GetCross(targetCl.Normal).Normalize();

        // The step count is floor(angle / 20°) + 1, so 45° gives 3 steps of 15°. Parallel normals
        // give a non-finite cross axis, and the rotation falls back to identity.
        var divNum = (int)Math.Floor(ln / MathUtil.ToRad(20)) + 1;

        Mat4d m = lnCross.IsAllFinite ? new Mat4d(lnCross, ln / divNum) : Mat4d.Idt;

        var vec = (targetCl.Point - clMat0.Pn.Point);

        var vecStep = vec / divNum;

        var lr = clMat0;
        for (var i = 1; i <= divNum; ++i)
        {
            var t = lr.Trans;
            lr      = lr.NoTransMat * m;
            lr.Trans = t + vecStep;
            yield return lr;
        }
    }

    public static IEnumerable<Mat4d> InterpolateClRotMatByClAbc(Mat4d clMat0, Vec3d targetClAbc)
    {
        var ln = clMat0.Pn.Normal.GetRadian(targetClAbc);

        var lnCross = clMat0.Pn.Normal.GetCross(targetClAbc).Normalize();


        var divNum = (int)Math.Floor(ln / MathUtil.ToRad(20)) + 1;

        Mat4d m = lnCross.IsAllFinite ? new Mat4d(lnCross, ln / divNum) : Mat4d.Idt;


        var lr = clMat0;
        for (var i = 1; i <= divNum; ++i)
        {
            lr = lr.NoTransMat * m;

            yield return lr;
        }
    }

    /// <summary>
    /// Scales the relative transform m1·m0⁻¹ by alpha, multiplying both its axis-angle and its
    /// translation, so alpha 0 returns m0.
    /// </summary>
    public static Mat4d Interpolation(Mat4d m0, Mat4d m1, double alpha)
    {
        Mat4d m01 = m1 * m0.GetInverse();

        var                   aa      = m01.AxisAngle;
        aa.Angle_rad *= alpha;
        Vec3d t       = m01.Trans;

        var m01a = new Mat4d(aa);
        m01a.Trans = t * alpha;

        return m01a * m0;
    }
}
