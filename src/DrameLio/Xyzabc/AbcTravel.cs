/*
 * Holds optional rotary travel limits in degrees for A, B and C, with indices 0, 1 and 2. The
 * constructor normalizes NaN or infinite inputs to null, which means no limit. Poses given in
 * radians are checked per axis through StrokeLimitUtil. ToNative turns each null into NaN for the
 * solver struct.
 */
using App.Motion;
using Hi.Geom;
using Hi.NcParsers.Dependencys;
using System;

namespace DrameLio.Xyzabc;

/// <summary>
/// A/B/C 轴的行程限制，单位为角度（deg）；为 <see langword="null"/> 或非有限值表示该方向无限制。
/// </summary>
public sealed class AbcTravel
{
    /// <summary>
    /// The two arrays are indexed together, so slot i of each holds the negative and positive limit
    /// of the same axis.
    /// </summary>
    private readonly double?[] _negatives = new double?[3];
    private readonly double?[] _positives = new double?[3];

    /// <summary>
    /// 构造一个 A/B/C 轴行程限制对象。
    /// </summary>
    public AbcTravel(double? negativeA_deg, double? positiveA_deg, double? negativeB_deg, double? positiveB_deg, double? negativeC_deg, double? positiveC_deg)
    {
        // The arguments alternate negative and positive per axis, while storage splits them into
        // the two arrays.
        _negatives[0] = Normalize(negativeA_deg);
        _positives[0] = Normalize(positiveA_deg);
        _negatives[1] = Normalize(negativeB_deg);
        _positives[1] = Normalize(positiveB_deg);
        _negatives[2] = Normalize(negativeC_deg);
        _positives[2] = Normalize(positiveC_deg);
    }

    /// <summary>
    /// For example, +∞ or NaN becomes null, so a stored limit is always a finite number.
    /// </summary>
    private static double? Normalize(double? deg) => deg is { } d && !double.IsNaN(d) && !double.IsInfinity(d) ? d : null;

    /// <summary>
    /// 取得负方向行程限制，单位为角度（deg）；为 <see langword="null"/> 表示无限制。
    /// </summary>
    /// <param name="dir">旋转轴向 0/1/2 分别表示 A/B/C 轴。</param>
    public double? GetNegativeLimit_deg(int dir) => _negatives[CheckDir(dir)];

    /// <summary>
    /// 取得正方向行程限制，单位为角度（deg）；为 <see langword="null"/> 表示无限制。
    /// </summary>
    /// <param name="dir">旋转轴向 0/1/2 分别表示 A/B/C 轴。</param>
    public double? GetPositiveLimit_deg(int dir) => _positives[CheckDir(dir)];

    /// <summary>
    /// Any value outside 0 to 2 throws ArgumentOutOfRangeException instead of an
    /// IndexOutOfRangeException from the array.
    /// </summary>
    private static int CheckDir(int dir)
    {
        if (dir is < 0 or >= 3)
            throw new ArgumentOutOfRangeException(nameof(dir), dir, "旋转轴 dir 只能为 0/1/2，分别表示 A/B/C 轴");

        return dir;
    }

    /// <summary>
    /// 是否存在任一方向的行程限制。
    /// </summary>
    public bool HasAnyLimit
    {
        get
        {
            // Returns true as soon as any of the six slots holds a value.
            for (int i = 0; i < 3; i++)
                if (_negatives[i] is not null || _positives[i] is not null)
                    return true;
            return false;
        }
    }

    /// <summary>
    /// 判断给定机械姿态是否满足行程限制；A/B/C 轴值单位为弧度（rad）。
    /// </summary>
    public bool IsAdmissible(vec3d_t mcAbc_rad)
    {
        for (int i = 0; i < 3; i++)
        {
            // Converts each axis to degrees before comparing, so π/2 rad is checked as 90 degrees;
            // a NaN axis is skipped and passes.
            double a_deg = MathUtil.ToDeg(mcAbc_rad.At(i));
            if (!double.IsNaN(a_deg) && !StrokeLimitUtil.IsWithinRotaryTravel(a_deg, _negatives[i], _positives[i]))
                return false;
        }
        return true;
    }

    /// <summary>
    /// Null becomes NaN because the native struct has no nullable fields; since stored limits are
    /// finite, NaN here only marks a missing limit.
    /// </summary>
    internal SolverNative.AxisLimits ToNative()
        => new SolverNative.AxisLimits
        {
            NegativeA = _negatives[0] ?? double.NaN,
            NegativeB = _negatives[1] ?? double.NaN,
            NegativeC = _negatives[2] ?? double.NaN,
            PositiveA = _positives[0] ?? double.NaN,
            PositiveB = _positives[1] ?? double.NaN,
            PositiveC = _positives[2] ?? double.NaN
        };
}
