/*
 * Checks machine X, Y, Z, A, B, C positions against the per-axis limits held by the implementing
 * type. Both CheckStrokeLimit overloads turn their input into two six-slot arrays, one of longs
 * and one of doubles, and pass them to CheckAgainstLimits. That method looks up each axis limit by
 * name from StrokeLimitUtil.McAxisNames, runs MachiningNative.CheckStrokeLimit, and turns each set
 * bit of the returned violation mask into a validation error. Implementers supply only the four
 * get and set limit methods, because the checks are default interface members.
 */
namespace Hi.NcParsers.Dependencys;

using App.Localization;
using App.Selection;
using Hi.Common.Messages;
using Hi.Common.XmlUtils;
using Hi.Geom;
using DrameLio.Xyzabc;
using System;

/// <summary>
/// NC의 기구 리밋 설정. Dependencys용.
/// <para/>
/// 축별 ± 스트로크 리밋 값을 보관하고, 머신 XYZABC 가 리밋 안에 있는지 판정합니다.
/// <para/>
/// 판정 기준으로 사용되는 실제 리밋은 <see cref="GetPositiveLimit"/> / <see cref="GetNegativeLimit"/>로 조회하고,
/// <see cref="SetPositiveLimit"/> / <see cref="SetNegativeLimit"/>로 세팅합니다. 미설정 리밋은 NaN으로 전달됩니다.
/// </summary>
public interface IStrokeLimitConfig : INcDependency, IMakeXmlSource
{
    /// <summary>지정 축명의 양(+)방향 stroke limit. 미설정이면 null.</summary>
    double? GetPositiveLimit(string axisName);
    /// <summary>지정 축명의 음(-)방향 stroke limit. 미설정이면 null.</summary>
    double? GetNegativeLimit(string axisName);
    /// <summary>지정 축명의 양(+)방향 stroke limit을 설정합니다.</summary>
    void SetPositiveLimit(string axisName, double value);
    /// <summary>지정 축명의 음(-)방향 stroke limit을 설정합니다.</summary>
    void SetNegativeLimit(string axisName, double value);


    /// <summary>
    /// Design 의 mc 축 순서 X, Y, Z, A, B, C를 따르는 길이 6의 mc XYZABC의 리밋 검사.
    /// <para/>
    /// 리밋을 벗어나는 축이 있으면 메시지를 보고합니다.
    /// </summary>
    /// <param name="mcXyzabc">Design 의 mc 축 순서 X, Y, Z, A, B, C를 따르는 길이 6의 mc XYZABC</param>
    /// <param name="stripReporter">리밋 위반 시 ValidationError 메시지를 보고받을 대상.</param>
    bool CheckStrokeLimit(dvec3d_t mcXyzabc, IProgress<IMessage> stripReporter = null)
    {
        // The point's X, Y, Z and the normal's X, Y, Z fill the six value slots in axis order, and
        // the numbers array stays all zero.
        return CheckAgainstLimits(new long[6], new double[] { mcXyzabc.Point.X, mcXyzabc.Point.Y, mcXyzabc.Point.Z, mcXyzabc.Normal.X, mcXyzabc.Normal.Y, mcXyzabc.Normal.Z }, stripReporter);
    }

    /// <summary>
    /// 머신 축들의 현재 값들을 검사.
    /// <para/>
    /// 리밋을 벗어나는 축이 있으면 메시지를 보고합니다. <paramref name="axes"/>가 null이면 true를 반환합니다.
    /// </summary>
    /// <param name="stripReporter">리밋 위반 시 ValidationError 메시지를 보고받을 대상.</param>
    bool CheckStrokeLimit(IXyzabcAxes axes, IProgress<IMessage> stripReporter = null)
    {
        if (axes == null)
            return true;

        var mcNums = new long[6];
        var mcValues = new double[6];
        // Fills both arrays in place, so they must be created with six slots before this call.
        XyzabcUtil.ReadTransformerState(axes, mcNums, mcValues);

        var r = CheckAgainstLimits(mcNums, mcValues, stripReporter);

        // Keeps axes reachable until the native check has finished with the values read from it.
        GC.KeepAlive(axes);

        return r;
    }

    private bool CheckAgainstLimits(long[] mcNums, double[] mcValues, IProgress<IMessage> stripReporter)
    {
        StrokeReporterHolder holder;
        holder.Reporter = stripReporter;

        var lows = new double[6];
        var highs = new double[6];
        for (int i = 0; i < 6; i++)
        {
            var n = StrokeLimitUtil.McAxisNames[i];
            // Limits are fetched on every check, so a limit changed between checks applies from
            // the next check on.
            lows[i] = GetNegativeLimit(n) ?? double.NaN;
            highs[i] = GetPositiveLimit(n) ?? double.NaN;
        }

        var corrected = new double[6];
        // The native call fills corrected and violationMask, and isOk comes from a nonzero return;
        // 0.0001 is passed as the tolerance.
        var isOk = MachiningNative.CheckStrokeLimit(mcNums, mcValues, lows, highs, 0.0001, corrected, out var violationMask) != 0;

        // When no bit is set, no message is sent and the native result is returned as it stands.
        if (violationMask == 0)
            return isOk;

        for (int i = 0; i < 6; i++)
        {
            var axisName = StrokeLimitUtil.McAxisNames[i];
            // The first three slots are printed as they stand, while the last three are passed
            // through MathUtil.ToDeg before printing.
            var rawDeg = i < 3 ? corrected[i] : MathUtil.ToDeg(corrected[i]);

            // Each axis owns two bits, bit 2i for the positive limit and bit 2i+1 for the negative
            // one. For Y (i = 1), bit 2 reports against highs[1] and bit 3 against lows[1], and
            // both can fire for the same axis.
            if ((violationMask & (1 << (2 * i)    )) != 0) ReportViolation(StringTable.GetString677() + axisName + StringTable.CachedString2360() + rawDeg.ToString(StringTable.CachedString943()) + StringTable.CachedString2361() + highs[i].ToString(StringTable.CachedString943()), ref holder);
            if ((violationMask & (1 << (2 * i + 1))) != 0) ReportViolation(StringTable.GetString677() + axisName + StringTable.CachedString2362() + rawDeg.ToString(StringTable.CachedString943()) + StringTable.CachedString2363() + lows[i].ToString(StringTable.CachedString943()), ref holder);
        }

        return isOk;
    }

    private static void ReportViolation(string msg, ref StrokeReporterHolder holder)
    {
        MessageUtil.ValidationError(holder.Reporter, StringTable.CachedString2364(), msg, (object)null);
    }

    /// <summary>
    /// Carries the reporter into the static ReportViolation as one value passed by reference.
    /// </summary>
    private struct StrokeReporterHolder
    {
        public IProgress<IMessage> Reporter;
    }
}
