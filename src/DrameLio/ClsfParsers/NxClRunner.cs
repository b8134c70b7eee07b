/*
 * Builds the CLSF import pipeline as GeneralCsvRunner builds the CSV one. `Reg` registers an XML
 * factory entry for every piece; `Create` assembles a `SoftNcRunner` from the dependencies, the
 * CLSF segmenter, one bundle of record syntaxes run in order (the cleanup last) and the semantics.
 */
using App.Localization;
using Hi.Common.XmlUtils;
using Hi.NcParsers;
using Hi.NcParsers.Dependencys;
using Hi.NcParsers.Dependencys.SystemWired;
using Hi.NcParsers.PostLogicSyntaxs;
using Hi.NcParsers.Semantics;
using Hi.NcParsers.Syntaxs;

namespace DrameLio.ClsfParsers;

/// <summary>
/// CLSF runner: <see cref="ClsfSegmenter"/>, the record syntaxes and the CL semantics in one <see cref="SoftNcRunner"/>.
/// </summary>
public static class NxClRunner
{
    /// <summary>Registers the XML factories of every piece of the CLSF runner.</summary>
    public static void Reg(XFactory? factory = null)
    {
        factory ??= XFactory.Default;
        ClsfRunnerConfig.Reg(factory);
        ClsfSegmenter.Reg(factory);
        ClsfRecordSyntax.Reg(factory);
        RecordToMsysSyntax.Reg(factory);
        RecordToToolingSyntax.Reg(factory);
        RecordToToolLoadSyntax.Reg(factory);
        RecordToClMotionSyntax.Reg(factory);
        RecordToFeedrateSyntax.Reg(factory);
        RecordToCoolantSyntax.Reg(factory);
        RecordToSpindleSyntax.Reg(factory);
        ClsfRecordCleanupSyntax.Reg(factory);
        ClsfToolBuildSemantic.Reg(factory);
        ClMotionValveSemantic.Reg(factory);
        ClMotionSemantic.Reg(factory);
        ClArcMcMotionSemantic.Reg(factory);
        ClTeleportMcMotionSemantic.Reg(factory);
    }

    /// <summary>Builds the CLSF runner.</summary>
    public static SoftNcRunner Create()
    {
        SoftNcRunner runner = new();
        runner.PipelineNcDependencyList =
        [
            new ClsfRunnerConfig(),
            new NcKinematicsDependency(),
            new ToolHouseDependency(),
            new FileIndexCounterDependency(),
            new SentenceIndexCounterDependency(),
            new SegmenterDependency(),
            new SyntaxPieceLayerDependency(),
            new CancellationTokenDependency()
        ];
        runner.Segmenter = new ClsfSegmenter();
        runner.NcInitializationList = [];
        // The MSYS matrix, the last CL point, the tool data and the feedrate carry from record to record; the MSYS
        // matrix is read by the motion syntax, so it is built first; the cleanup removes whatever
        // record no syntax took.
        runner.NcSyntaxList =
        [
            new BundleSyntax(nameof(NxClRunner),
            [
                new ClsfRecordSyntax(),
                new ModalCarrySyntax { TrackedKeys = [StringTable.CachedText213(), StringTable.CachedText214(), StringTable.CachedText215(), StringTable.CachedText217()] },
                new RecordToMsysSyntax(),
                new RecordToToolingSyntax(),
                new RecordToToolLoadSyntax(),
                new RecordToClMotionSyntax(),
                new RecordToFeedrateSyntax(),
                new RecordToCoolantSyntax(),
                new RecordToSpindleSyntax(),
                new ClsfRecordCleanupSyntax()
            ])
        ];
        runner.NcSemanticList =
        [
            new ClsfToolBuildSemantic(),
            new ToolingTeleportSemantic(),
            new SpindleSpeedSemantic(),
            new CoolantSemantic(),
            new ClMotionValveSemantic()
        ];
        return runner;
    }
}
