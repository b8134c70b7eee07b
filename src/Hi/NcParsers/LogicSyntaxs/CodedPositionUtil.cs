/*
 * Resolves an axis value given with a coded (indexing) override into a target position from the
 * axis's indexing configuration, and chooses the plain override that later stages use.
 * IsCodedOverride recognizes five override codes. TryResolveCodedTarget rejects unindexed axes and
 * non-integer values. For OverrideCodeA it steps from the indexing position found for the anchor;
 * for every other code it looks the number up directly. Each failure is reported through the
 * optional diagnostic progress and returns false.
 */
using System;
using System.Runtime.CompilerServices;
using App.Localization;
using Hi.NcParsers.Dependencys;

namespace Hi.NcParsers.LogicSyntaxs
{
    /// <summary>
    /// 编码位置解算纯函数。
    /// </summary>
    public static class CodedPositionUtil
    {
        /// <summary>
        /// 编码位置非整数型时的 diag id。
        /// </summary>
        public const string NumberInvalidDiagId = "CodedPosition--NumberInvalid";

        /// <summary>
        /// 轴未注册编码位置或当前位置无法对应编码位置时的 diag id。
        /// </summary>
        public const string ConfigMissingDiagId = "CodedPosition--ConfigMissing";

        /// <summary>
        /// 轴未声明取模时专用的 diag id。
        /// </summary>
        public const string NotAModuloAxisDiagId = "CodedPosition--NotAModuloAxis";

        // Axis position types: the indexing (coded) ones are the override codes, the plain ones the
        // overrides a coded position resolves to; incremental is the incremental mark.
        public static string Incremental => NcCycleKeywords.I;
        public static string Absolute => StringTable.ResolvedOverrideDefault();
        public static string ShortestPath => StringTable.ResolvedOverrideReverse();
        public static string AbsolutePositive => StringTable.ResolvedOverrideForward();
        public static string AbsoluteNegative => StringTable.ResolvedOverrideBackward();
        public static string IndexingAbsolute => StringTable.OverrideCodeX();
        public static string IndexingIncremental => StringTable.OverrideCodeA();
        public static string IndexingShortestPath => StringTable.OverrideCodeB();
        public static string IndexingAbsolutePositive => StringTable.OverrideCodeC();
        public const string Unspecified = nameof(Unspecified);

        /// <summary>
        /// 判断给定覆盖值是否为编码位置覆盖值。普通覆盖值返回 false。
        /// </summary>
        public static bool IsCodedOverride(string overrideValue)
        {
            // OverrideCodeD is recognized here and mapped in TryResolveCodedTarget, although no
            // property above exposes it.
            return overrideValue == StringTable.OverrideCodeX()
                || overrideValue == StringTable.OverrideCodeA()
                || overrideValue == StringTable.OverrideCodeB()
                || overrideValue == StringTable.OverrideCodeC()
                || overrideValue == StringTable.OverrideCodeD();
        }

        /// <summary>
        /// 将编码位置覆盖解算为绝对坐标。
        /// resolvedOverride 输出为后继解算使用的覆盖值。
        /// 任一环节失败返回 false。
        /// </summary>
        public static bool TryResolveCodedTarget(
            IIndexingPositionConfig indexingConfig, string axis, string codedOverride, double parsedValue,
            double anchorPosition,
            ISentenceCarrier sentenceCarrier, NcDiagnosticProgress diag,
            out double targetPosition, out string resolvedOverride)
        {
            // The outputs are set before any return, so every failure path leaves 0 and the
            // default override.
            targetPosition = default;
            resolvedOverride = StringTable.ResolvedOverrideDefault();

            // A null configuration is reported the same way as an axis that is not indexed.
            if (indexingConfig is null || !indexingConfig.IsIndexingAxis(axis))
            {
                diag?.ConfigurationError(sentenceCarrier, ConfigMissingDiagId,
                    StringTable.AxisMessagePrefix() + axis + StringTable.AxisNotIndexedText());
                return false;
            }

            // 编码位置须为整数
            var n = Math.Round(parsedValue);
            // A tolerance of 1e-9 accepts 3.0000000001 as 3 but rejects 2.5.
            if (Math.Abs(parsedValue - n) > 1e-9)
            {
                diag?.ValidationError(sentenceCarrier, NumberInvalidDiagId,
                    StringTable.AxisMessagePrefix() + axis + StringTable.NonIntegerText1() + parsedValue
                    + StringTable.NonIntegerText2() + StringTable.NonIntegerText3());
                return false;
            }
            int nInt = (int)n;

            int positionCount = indexingConfig.GetIndexingPositionCount(axis);
            bool cyclic = indexingConfig.IsIndexingCyclic(axis);

            // A zero step is rejected without any diagnostic.
            if (codedOverride == StringTable.OverrideCodeA())
            {
                // 相对当前编码位置寻址
                if (nInt == 0) return false;
                if (!indexingConfig.TryFindIndexingAnchor(axis, anchorPosition, out var anchorIndex, out var anchorAtPositiveBoundary))
                {
                    diag?.ConfigurationError(sentenceCarrier, ConfigMissingDiagId,
                        StringTable.AxisMessagePrefix() + axis + StringTable.AnchorNotFoundText());
                    return false;
                }

                // A negative step from an anchor that is not on a positive boundary counts from
                // anchorIndex + 1. With anchorIndex 3 and n = -1, this resolves to 3 rather than
                // 2; on a boundary it gives 2, and n = 2 gives 5.
                int forwardIndex = (nInt > 0 || anchorAtPositiveBoundary) ? anchorIndex + nInt : anchorIndex + 1 + nInt;

                int resolvedIndex = forwardIndex;
                if (cyclic)
                {
                    // This wraps into the range 1 to positionCount. With 8 positions, 10 becomes 2
                    // and 0 becomes 8.
                    resolvedIndex = ((forwardIndex - 1) % positionCount + positionCount) % positionCount + 1;
                }
                else if (forwardIndex < 1 || forwardIndex > positionCount)
                {
                    // The modulo message is added only for rotary axes whose configuration
                    // implements both interfaces, and only when diag is present; the range error
                    // below is reported either way.
                    if (indexingConfig is IRotaryAbsoluteWordConfig rotaryAbsoluteWordConfig &&
                        indexingConfig is IMachineAxisConfig machineAxisConfig &&
                        machineAxisConfig.IsRotaryAxis(axis) &&
                        diag is not null)
                    {
                        diag.ConfigurationMessageFmt(
                            sentenceCarrier,
                            NotAModuloAxisDiagId,
                            FormattableStringFactory.Create(StringTable.AbsoluteModuloMessageFormat(),
                                axis, rotaryAbsoluteWordConfig.ModuloSetting));
                    }

                    diag?.ValidationError(sentenceCarrier, NumberInvalidDiagId,
                        StringTable.AxisMessagePrefix() + axis + StringTable.OutOfRangeText1() + nInt
                        + StringTable.OutOfRangeText2() + StringTable.OutOfRangeText3()
                        + FormatLimit(positionCount) + StringTable.PositionCountSuffix() + StringTable.MessageEnd());
                    return false;
                }

                // An index that is in range, or has been wrapped, can still lack a configured
                // position.
                if (!indexingConfig.TryGetIndexingPosition(axis, resolvedIndex, out targetPosition))
                {
                    diag?.ValidationError(sentenceCarrier, NumberInvalidDiagId,
                        StringTable.AxisMessagePrefix() + axis + StringTable.UnresolvedPositionText1() + resolvedIndex
                        + StringTable.UnresolvedPositionText2() + StringTable.UnresolvedPositionText3()
                        + FormatLimit(positionCount) + StringTable.PositionCountSuffix() + StringTable.MessageEnd());
                    return false;
                }
                // On a cyclic axis the travel sense follows the step sign; a non-cyclic axis uses
                // the default override.
                resolvedOverride = cyclic
                    ? (nInt > 0 ? StringTable.ResolvedOverrideForward() : StringTable.ResolvedOverrideBackward())
                    : StringTable.ResolvedOverrideDefault();
                return true;
            }

            // The other codes treat n as the position number itself, with no range check beyond
            // this lookup.
            if (!indexingConfig.TryGetIndexingPosition(axis, nInt, out targetPosition))
            {
                diag?.ValidationError(sentenceCarrier, NumberInvalidDiagId,
                    StringTable.AxisMessagePrefix() + axis + StringTable.MissingPositionText1() + nInt
                    + StringTable.MissingPositionText2() + StringTable.MissingPositionText3()
                    + FormatLimit(positionCount) + StringTable.PositionCountSuffix() + StringTable.MessageEnd());
                return false;
            }
            // The mapping is B to reverse, C to forward and D to backward; OverrideCodeX and any
            // unrecognized code get the default.
            resolvedOverride = codedOverride == StringTable.OverrideCodeB() ? StringTable.ResolvedOverrideReverse()
                : codedOverride == StringTable.OverrideCodeC() ? StringTable.ResolvedOverrideForward()
                : codedOverride == StringTable.OverrideCodeD() ? StringTable.ResolvedOverrideBackward()
                : StringTable.ResolvedOverrideDefault();
            return true;
        }

        /// <summary>
        /// int.MaxValue acts as the unlimited marker and is shown as UnlimitedPositionCount text
        /// rather than a number.
        /// </summary>
        private static string FormatLimit(int positionCount)
        {
            return positionCount == int.MaxValue
                ? StringTable.UnlimitedPositionCount()
                : StringTable.PositionCountPrefix() + positionCount;
        }
    }
}
