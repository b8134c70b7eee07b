/*
 * Builds the CSV import pipeline. `Reg` registers an XML factory entry for every piece, so a
 * serialized runner can be rebuilt. `Create` assembles a `SoftNcRunner` from the dependencies, the
 * CSV segmenter, one bundle of row syntaxes run in order, and the semantics. Each row syntax reads
 * and removes its own columns from the row's nested object, then writes named segments that later
 * syntaxes and semantics read. `ReorderActDataSemantic` adjusts an existing semantic list so that
 * `CsvActDataSemantic` runs before motion.
 */
using App.Localization;
using Hi.Common.Collections;
using Hi.Common.Messages;
using Hi.Common.XmlUtils;
using Hi.NcParsers;
using Hi.NcParsers.Dependencys;
using Hi.NcParsers.Dependencys.SystemWired;
using Hi.NcParsers.Syntaxs;
using Hi.NcParsers.Initializers;
using Hi.NcParsers.Semantics;
using System.Collections.Generic;

namespace DrameLio.CsvParsers;

/// <summary>
/// 通用 CSV 运行器。
/// 把 <see cref="CsvSegmenter"/> 分割器 + 一组 <c>ISituNcSyntax</c> + 一组 <c>INcSemantic</c>
/// 按固定顺序拼成一支 <see cref="SoftNcRunner"/>。
/// </summary>
public static class GeneralCsvRunner
{
    /// <summary>
    /// 注册 CSV 运行链所用的全部 XML 工厂。
    /// </summary>
    /// <param name="factory">注册目标(默认 <see cref="XFactory.Default"/>)。</param>
    public static void Reg(XFactory? factory = null)
    {
        // With no argument, registration goes into the shared default factory.
        factory ??= XFactory.Default;
        // The shown syntax `Reg` methods use `TryAdd`, so calling `Reg` again keeps the generator
        // first registered under each name.
        CsvRunnerConfig.Reg(factory);
        CsvSegmenter.Reg(factory);
        CsvRowSyntax.Reg(factory);
        RowToTimingSyntax.Reg(factory);
        RowToCsScriptSyntax.Reg(factory);
        RowToToolingSyntax.Reg(factory);
        RowToSpindleSyntax.Reg(factory);
        RowToFeedrateSyntax.Reg(factory);
        RowToCoolantSyntax.Reg(factory);
        RowToMachineCoordinateSyntax.Reg(factory);
        RowToMotionEventSyntax.Reg(factory);
        CsvActualTimeSemantic.Reg(factory);
        CsvMotionSemantic.Reg(factory);
        CsvActDataSemantic.Reg(factory);
        MappingAnchorDependency.Reg(factory);
    }

    /// <summary>
    /// 构建 CSV 数据运行器。
    /// </summary>
    public static SoftNcRunner Create()
    {
        SoftNcRunner runner = new();
        // Every syntax finds its column tags with `OfType<CsvRunnerConfig>().FirstOrDefault()`, so
        // the first config in this list is the one that applies.
        runner.PipelineNcDependencyList =
        [
            new CsvRunnerConfig(),
            new NcKinematicsDependency(),
            new StepPropertyAccessDictionaryDependency(),
            new MappingAnchorDependency(),
            new FileIndexCounterDependency(),
            new SentenceIndexCounterDependency(),
            new SegmenterDependency(),
            new SyntaxPieceLayerDependency(),
            new CancellationTokenDependency()
        ];
        runner.Segmenter = new CsvSegmenter();

        // The CSV path uses no initializers, so the list is left empty.
        runner.NcInitializationList = [];

        // Each row syntax removes the columns it reads, so a column is consumed by exactly one
        // syntax.
        runner.NcSyntaxList =
        [
            new BundleSyntax(
                StringTable.CachedText207(),
                [
                new CsvRowSyntax(),
                new RowToTimingSyntax(),
                new RowToCsScriptSyntax(),
                new RowToToolingSyntax(),
                new RowToSpindleSyntax(),
                new RowToFeedrateSyntax(),
                new RowToCoolantSyntax(),
                new RowToMachineCoordinateSyntax(),
                // 须在 RowToMachineCoordinateSyntax 之后(读取其写入的机械坐标)
                new RowToMotionEventSyntax()
                ])
        ];

        // Semantics run in list order: script-begin opens each row and script-end closes it.
        // `CsvActDataSemantic` sits before `CsvMotionSemantic`, which is the order
        // `ReorderActDataSemantic` enforces on other lists.
        runner.NcSemanticList =
        [
            new CsScriptBeginSemantic(),
            new CsvActualTimeSemantic(),
            new CsvActDataSemantic(),
            new ToolingTeleportSemantic(),
            new SpindleSpeedSemantic(),
            new CoolantSemantic(),
            new CsvMotionSemantic(),
            new CsScriptEndSemantic()
        ];

        return runner;
    }

    /// <summary>
    /// 把 <see cref="CsvActDataSemantic"/> 移到运动语义(<see cref="CsvMotionSemantic"/> 或 <see cref="McLinearMotionSemantic"/>)之前：
    /// 若 <see cref="CsvActualTimeSemantic"/> 位于运动语义之前则紧接其后，否则放在运动语义原位置。
    /// 无运动语义或已在其之前时不变。
    /// </summary>
    internal static void ReorderActDataSemantic(List<INcSemantic>? semantics)
    {
        if (semantics == null)
            return;
        // Either motion type counts, and the first one found is used.
        int motionIndex = semantics.FindIndex(s => s is CsvMotionSemantic || s is McLinearMotionSemantic);
        int actDataIndex = semantics.FindIndex(s => s is CsvActDataSemantic);
        // This also returns when `CsvActDataSemantic` is absent: `-1` is less than any found
        // `motionIndex`.
        if (motionIndex < 0 || actDataIndex < motionIndex)
            return;
        var actData = semantics[actDataIndex];
        semantics.RemoveAt(actDataIndex);
        // The lookup happens after the removal, so the index matches the shortened list.
        // `motionIndex` is unaffected because the removed item came after it.
        int actualTimeIndex = semantics.FindIndex(s => s is CsvActualTimeSemantic);
        // Example: `[Motion, ActualTime, ActData]` becomes `[Motion, ActualTime]`; `ActualTime` at
        // 1 is not before `Motion` at 0, so the result is `[ActData, Motion, ActualTime]`.
        // Example: `[ActualTime, Motion, ActData]` becomes `[ActualTime, ActData, Motion]`.
        semantics.Insert(actualTimeIndex >= 0 && actualTimeIndex < motionIndex ? actualTimeIndex + 1 : motionIndex, actData);
    }
}
