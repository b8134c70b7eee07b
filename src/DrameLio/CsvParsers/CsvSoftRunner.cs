/*
 * Builds a SoftNcRunner for comma-separated rows. The dependency list is headed by the runner
 * config, a CsvSegmenter splits the input, there are no initialization steps, and one row syntax
 * pass is followed by one row semantic pass.
 */
using Hi.NcParsers;
using Hi.NcParsers.Dependencys;
using Hi.NcParsers.Dependencys.SystemWired;

namespace DrameLio.CsvParsers;

public static class CsvSoftRunner
{

    public static SoftNcRunner Create(CsvRunnerConfig? config = null)
    {
        // A null config falls back to a default CsvRunnerConfig, and each call builds fresh
        // instances.
        return new SoftNcRunner
        {
            PipelineNcDependencyList = [
                config ?? new CsvRunnerConfig(),
                new NcKinematicsDependency(),
                new StepPropertyAccessDictionaryDependency(),
                new FileIndexCounterDependency(),
                new SegmenterDependency(),
                new SyntaxPieceLayerDependency()
            ],
            Segmenter = new CsvSegmenter(),
            NcInitializationList = [],
            NcSyntaxList = [
                new CsvRowSyntax()
            ],
            NcSemanticList = [
                new CsvRowSemantic()
            ]
        };
    }
}
