/*
 * Builds `SoftNcRunner` instances in two ways: brand presets that each put together a dependency
 * list, a segmenter, initializers and a syntax list in code, and an XML constructor that reads
 * those same sections from an element. The constructor fills in only the sections present in the
 * XML, then resolves an API version, applies version compatibility, appends any missing system
 * dependencies and reorders the semantics, in that order. A process-wide `ApiVersion` can be set
 * once. Helpers look through the syntax list at the top level and one bundle level down, to find
 * tool-offset evaluators and snapshot syntaxes.
 */
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Xml.Linq;
using Hi.Common.Messages;
using Hi.Common.XmlUtils;
using Hi.NcParsers.Dependencys;
using Hi.NcParsers.Dependencys.Fanuc;
using Hi.NcParsers.Dependencys.Generic;
using Hi.NcParsers.Dependencys.Heidenhain;
using Hi.NcParsers.Dependencys.Siemens;
using Hi.NcParsers.Dependencys.Syntec;
using Hi.NcParsers.Dependencys.SystemWired;
using Hi.NcParsers.EvaluationSyntaxs;
using Hi.NcParsers.InspectionSyntaxs;
using Hi.NcParsers.Initializers;
using Hi.NcParsers.ParsingSyntaxs;
using Hi.NcParsers.ParsingSyntaxs.Fanuc;
using Hi.NcParsers.Segmenters;
using Hi.NcParsers.Semantics;
using Hi.NcParsers.Syntaxs;
using DrameLio;
using DrameLio.CsvParsers;
using static Hi.CncBrands.OSpecific;

// ReSharper disable LoopCanBeConvertedToQuery

namespace Hi.NcParsers;

public partial class SoftNcRunner : INcRunner, IMakeXmlSource
{
    /// <summary>
    /// The getter builds a new runner with new lists on every access, so changing one result never
    /// affects another. The Fanuc preset pairs the extended G59x ISO coordinate table with the
    /// Fanuc parameter table and Fanuc goto and while-do iteration.
    /// </summary>
    public static SoftNcRunner FanucNcRunner => new()
    {
        PipelineNcDependencyList =
        [
            new CncBrandDependency(Fanuc),
            new FanucParameterTableProxy(),
            new IsoCoordinateTableProxy(IsoCoordinateTable.ExtendedG59x),
            new RetainedCommonVariableTableProxy(),
            ToolingMcConfig.Default3Axis,
            new ToolOffsetTableProxy(),
            new ToolOffsetAgreementCheck(),
            DwellWordConfig.Fanuc,
            new GenericBlockSkipConfig(),
            new SubProgramFolderConfig(),
            new FanucGotoIterationDependency(),
            new FanucWhileDoIterationDependency(),
            new ProjectFolderDependency(),
            new SegmenterDependency(),
            new SyntaxPieceLayerDependency(),
            new FileIndexCounterDependency(),
            new SentenceIndexCounterDependency(),
            new NcLineSourceDependency(),
            new CancellationTokenDependency(),
        ],
        Segmenter = new SingleLineSegmenter(),
        NcInitializationList =
        [
            new HomeMcInitializer(),
            StaticInitializer.IsoDefault,
        ],
        NcSyntaxList = Hi.NcParsers.Syntaxs.FanucSyntaxUtil.DefaultSyntaxList
    };

    /// <summary>
    /// Unlike the ISO-style presets, Siemens uses frame, R-parameter and machine-data tables and a
    /// Siemens tool offset table alongside the generic one. It adds `FallbackConfig`, has no dwell
    /// word config, and starts from `StaticInitializer.SiemensDefault`.
    /// </summary>
    public static SoftNcRunner SiemensNcRunner => new()
    {
        PipelineNcDependencyList =
        [
            new CncBrandDependency(Siemens),
            new SiemensFrameTableProxy(),
            new SiemensRParameterTableProxy(),
            new SiemensMachineDataTableProxy(),
            ToolingMcConfig.Default3Axis,
            new ToolOffsetTableProxy(),
            new SiemensToolOffsetTableProxy(),
            new ToolOffsetAgreementCheck(),
            new GenericBlockSkipConfig(),
            new SubProgramFolderConfig(),
            new SiemensGotoIterationDependency(),
            new SiemensLoopIterationDependency(),
            new FallbackConfig(),
            new ProjectFolderDependency(),
            new SegmenterDependency(),
            new SyntaxPieceLayerDependency(),
            new FileIndexCounterDependency(),
            new SentenceIndexCounterDependency(),
            new NcLineSourceDependency(),
            new CancellationTokenDependency(),
        ],
        Segmenter = new SingleLineSegmenter(),
        NcInitializationList =
        [
            new HomeMcInitializer(),
            StaticInitializer.SiemensDefault,
        ],
        NcSyntaxList = Hi.NcParsers.Syntaxs.SiemensSyntaxUtil.DefaultSyntaxList
    };

    /// <summary>
    /// Syntec reuses the Fanuc goto and while-do iteration and the extended ISO coordinate table,
    /// but it has its own parameter table proxy, dwell config and syntax list.
    /// </summary>
    public static SoftNcRunner SyntecNcRunner => new()
    {
        PipelineNcDependencyList =
        [
            new CncBrandDependency(Syntec),
            new SyntecParameterTableProxy(),
            new IsoCoordinateTableProxy(IsoCoordinateTable.ExtendedG59x),
            new RetainedCommonVariableTableProxy(),
            ToolingMcConfig.Default3Axis,
            new ToolOffsetTableProxy(),
            new ToolOffsetAgreementCheck(),
            DwellWordConfig.Syntec,
            new GenericBlockSkipConfig(),
            new SubProgramFolderConfig(),
            new FanucGotoIterationDependency(),
            new FanucWhileDoIterationDependency(),
            new ProjectFolderDependency(),
            new SegmenterDependency(),
            new SyntaxPieceLayerDependency(),
            new FileIndexCounterDependency(),
            new SentenceIndexCounterDependency(),
            new NcLineSourceDependency(),
            new CancellationTokenDependency(),
        ],
        Segmenter = new SingleLineSegmenter(),
        NcInitializationList =
        [
            new HomeMcInitializer(),
            StaticInitializer.IsoDefault,
        ],
        NcSyntaxList = Hi.NcParsers.Syntaxs.SyntecSyntaxUtil.DefaultSyntaxList
    };

    /// <summary>
    /// Mazak keeps the Fanuc parameter table proxy, so it differs from the Fanuc preset only in its
    /// brand, dwell config and syntax list.
    /// </summary>
    public static SoftNcRunner MazakNcRunner => new()
    {
        PipelineNcDependencyList =
        [
            new CncBrandDependency(Mazak),
            new FanucParameterTableProxy(),
            new IsoCoordinateTableProxy(IsoCoordinateTable.ExtendedG59x),
            new RetainedCommonVariableTableProxy(),
            ToolingMcConfig.Default3Axis,
            new ToolOffsetTableProxy(),
            new ToolOffsetAgreementCheck(),
            DwellWordConfig.Mazak,
            new GenericBlockSkipConfig(),
            new SubProgramFolderConfig(),
            new FanucGotoIterationDependency(),
            new FanucWhileDoIterationDependency(),
            new ProjectFolderDependency(),
            new SegmenterDependency(),
            new SyntaxPieceLayerDependency(),
            new FileIndexCounterDependency(),
            new SentenceIndexCounterDependency(),
            new NcLineSourceDependency(),
            new CancellationTokenDependency(),
        ],
        Segmenter = new SingleLineSegmenter(),
        NcInitializationList =
        [
            new HomeMcInitializer(),
            StaticInitializer.IsoDefault,
        ],
        NcSyntaxList = Hi.NcParsers.Syntaxs.MazakSyntaxUtil.DefaultSyntaxList
    };

    /// <summary>
    /// Heidenhain is the only preset with `HeidenhainSegmenter` instead of `SingleLineSegmenter`.
    /// It has no block skip config and only goto-style iteration.
    /// </summary>
    public static SoftNcRunner HeidenhainNcRunner => new()
    {
        PipelineNcDependencyList =
        [
            new CncBrandDependency(Heidenhain),
            new HeidenhainDatumTableProxy(),
            new HeidenhainQParameterTableProxy(),
            new HeidenhainParameterTableProxy(),
            ToolingMcConfig.Default3Axis,
            new ToolOffsetTableProxy(),
            new ToolOffsetAgreementCheck(),
            new FallbackConfig(),
            new SubProgramFolderConfig(),
            new HeidenhainGotoIterationDependency(),
            new ProjectFolderDependency(),
            new SegmenterDependency(),
            new SyntaxPieceLayerDependency(),
            new FileIndexCounterDependency(),
            new SentenceIndexCounterDependency(),
            new NcLineSourceDependency(),
            new CancellationTokenDependency(),
        ],
        Segmenter = new HeidenhainSegmenter(),
        NcInitializationList =
        [
            new HomeMcInitializer(),
            StaticInitializer.HeidenhainDefault,
        ],
        NcSyntaxList = Hi.NcParsers.Syntaxs.HeidenhainSyntaxUtil.DefaultSyntaxList
    };

    public static string XName => SoftNcRunnerXName;

    public static Version? ApiVersion
    {
        get => apiVersion;
        set
        {
            // `CompareExchange` stores `value` only while the field is still null and returns what
            // was there before. Example: the first set to 1.2 sees null and stores it, a second
            // set to 1.2 sees an equal value and returns, and a set to 2.0 sees 1.2 and throws.
            var inStockVersion = Interlocked.CompareExchange(ref apiVersion, value, null);
            if (inStockVersion is null || inStockVersion == value)
                return;
            throw new InvalidOperationException($"{XName}.{ApiVersionXName} [{inStockVersion}] " +
                $"has been already set/resolved previously; cannot set it to {value?.ToString() ?? "null"}.");
        }
    }
    /// <summary>
    /// Precedence runs as follows: a `ProjectApiVersion` in `res` with a non-null `Version`, then a
    /// parsable version attribute on `src`, then `DefaultApiVersion` when any brand dependency is
    /// configured, and otherwise null. An entry in `res` with a null `Version` is passed over, not
    /// returned.
    /// </summary>
    private ProjectApiVersion? ResolveApiVersion(XElement src, object[]? res)
    {
        if (res?.OfType<ProjectApiVersion>().FirstOrDefault(HasVersion) is { } byRes) return byRes;
        if (Version.TryParse(src?.Attribute(ApiVersionXName)?.Value, out var byXml)) return new(byXml);
        if (PipelineNcDependencyList?.OfType<CncBrandDependency>().Any() == true) return DefaultApiVersion;
        return null;
    }
    private static bool HasVersion(ProjectApiVersion version) => version.Version is not null;
    /// <summary>
    /// Matches by local name only, so the namespace of the element does not matter.
    /// </summary>
    private static bool IsToolOffsetElement(XElement element) => element.Name.LocalName == EvaluationSyntaxs.Fanuc.FanucToolOffsetVariableLookup.XName;
    /// <summary>An empty runner with the default semantics; the caller sets the other lists.</summary>
    public SoftNcRunner() { }
    /// <summary>
    /// A <see cref="ProjectApiVersion"/> in '<param name="res"/>' takes precedence over the API version attribute of
    /// the source element, so the individual element need not have the attribute.
    /// </summary>
    public SoftNcRunner(XElement src, string? baseDirectory, string? relFile,
        IProgress<IMessage>? progress, object[]? res = null)
    {
        // Either section name is accepted. When the first is present, the second is not consulted.
        var deps = src.Element(DependeciesXName) ?? src.Element(PipelineNcDependency.XName);
        var hasToolOffsetElement = false;
        if (deps is not null)
        {
            var dependencys = deps.Elements().ToList();
            // Tool offset lookup elements are taken out before the factory builds the dependency
            // list, so they never become dependencies. The flag records their presence so that the
            // evaluators can be patched once the syntax list exists.
            hasToolOffsetElement = dependencys.RemoveAll(IsToolOffsetElement) > 0;
            PipelineNcDependencyList = XFactory.GenListSkippingUnloadable<INcDependency>(dependencys,
                baseDirectory, progress);
        }
        // A section missing from the XML leaves that property as it was before this constructor
        // set it.
        if (src.Element(SegmenterXName) is not null)
            Segmenter = XFactory.GenByChild<ISegmenter>(src.Element(SegmenterXName)!, baseDirectory, progress);
        if (src.Element(NcInitializationXName) is not null)
            NcInitializationList = XFactory.GenListSkippingUnloadable<INcInitializer>(
                src.Element(NcInitializationXName)!.Elements(), baseDirectory, progress);
        // Tape boundaries are expanded before the factory runs. The expansion reads the brand from
        // `PipelineNcDependencyList`, so it has to come after the dependency section above.
        if (src.Element(TranslationParsingIntentXName) is not null)
            NcSyntaxList = XFactory.GenListSkippingUnloadable<INcSyntax>(ExpandTapeBoundaries(
                src.Element(TranslationParsingIntentXName)!).Elements(), baseDirectory, progress);
        // This must follow the `NcSyntaxList` assignment, because it walks that list.
        if (hasToolOffsetElement) ApplyVariableEvaluators();
        if (src.Element(MeasuringIntentXName) is not null)
            NcSemanticList = XFactory.GenListSkippingUnloadable<INcSemantic>(
                src.Element(MeasuringIntentXName)!.Elements(), baseDirectory, progress);
        // This runs after the lists are built, because resolution falls back on
        // `PipelineNcDependencyList` to decide whether a brand is configured.
        ApplyVersionCompatibility(ResolveApiVersion(src, res));
        // Appends required infrastructure dependencies that the XML left out.
        EnsureSystemDependencies();
        // Reordering is done last, on the final `NcSemanticList`.
        GeneralCsvRunner.ReorderActDataSemantic(NcSemanticList);
    }

    /// <summary>
    /// Returns `src` itself when it contains no tape boundary. Otherwise it works on a deep copy,
    /// so the caller's element stays unmodified. Each boundary is replaced by a new empty boundary
    /// element, so attributes or children on the original are dropped. Except for Siemens, the
    /// boundary is followed by an empty Fanuc program number element.
    /// </summary>
    private XElement ExpandTapeBoundaries(XElement src)
    {
        if (!src.Descendants(TapeBoundarySyntax.XName).Any())
            return src;
        // Only the first brand dependency counts. With no brand dependency at all, the result is
        // false, so the program number element is added.
        var isSiemens = PipelineNcDependencyList?.OfType<CncBrandDependency>().FirstOrDefault()?.Brand == Siemens;
        var dst = new XElement(src);
        // `ToList` takes a fixed list first, because `ReplaceWith` changes the tree while the loop
        // runs.
        foreach (var e in dst.Descendants(TapeBoundarySyntax.XName).ToList())
            e.ReplaceWith(isSiemens
                ? new object[] { new XElement(TapeBoundarySyntax.XName) }
                : new object[] { new XElement(TapeBoundarySyntax.XName), new XElement(FanucProgramNumberSyntax.XName) });
        return dst;
    }

    /// <summary>
    /// Reaches `VariableEvaluatorSyntax` entries at the top level and directly inside top-level
    /// bundles. Evaluators nested in deeper bundles are not touched.
    /// </summary>
    private void ApplyVariableEvaluators()
    {
        foreach (var syn in NcSyntaxList ?? [])
            if (syn is VariableEvaluatorSyntax bounded)
                EnsureToolOffsetLookup(bounded);
            else if (syn is BundleSyntax bundle)
                foreach (var subBounded in bundle.SyntaxList.OfType<VariableEvaluatorSyntax>())
                    EnsureToolOffsetLookup(subBounded);
    }
    /// <summary>
    /// Does nothing when the list is null. Each missing dependency is appended at the end. Project
    /// folder and NC line source are added only when a brand dependency exists. Example: a list
    /// holding only a `CncBrandDependency` gains seven entries, while a list with no brand and none
    /// of these gains five.
    /// </summary>
    private void EnsureSystemDependencies()
    {
        if (PipelineNcDependencyList is not { } list) return;
        if (!list.OfType<SegmenterDependency>().Any())
            list.Add(new SegmenterDependency());
        if (!list.OfType<SyntaxPieceLayerDependency>().Any())
            list.Add(new SyntaxPieceLayerDependency());
        if (!list.OfType<FileIndexCounterDependency>().Any())
            list.Add(new FileIndexCounterDependency());
        if (!list.OfType<SentenceIndexCounterDependency>().Any())
            list.Add(new SentenceIndexCounterDependency());
        if (!list.OfType<CancellationTokenDependency>().Any())
            list.Add(new CancellationTokenDependency());
        if (list.OfType<CncBrandDependency>().Any() && !list.OfType<ProjectFolderDependency>().Any())
            list.Add(new ProjectFolderDependency());
        if (list.OfType<CncBrandDependency>().Any() && !list.OfType<NcLineSourceDependency>().Any())
            list.Add(new NcLineSourceDependency());
    }

    /// <summary>
    /// Returns true if `TSyntax` appears at the top level or as a direct member of a top-level
    /// bundle. A null list gives false.
    /// </summary>
    private bool ContainsSyntax<TSyntax>() where TSyntax : INcSyntax
    {
        if (NcSyntaxList is not { })
            return false;
        foreach (var Syntax in NcSyntaxList)
        {
            if (Syntax is TSyntax)
                return true;

            if (Syntax is BundleSyntax bundle && bundle.SyntaxList.OfType<TSyntax>().Any())
                return true;
        }

        return false;
    }
    #region SnapshotSyntax
    /// <summary>
    /// Yields all <see cref="SnapshotSyntax"/> instances found in a shallow traversal of the configured syntax tree.
    /// </summary>
    /// <returns>
    /// A sequence of not-null <see cref="SnapshotSyntax"/> instances. The sequence is empty when
    /// <see cref="NcSyntaxList"/> is <see langword="null"/> or contains no qualified <see cref="SnapshotSyntax"/>
    /// values.
    /// </returns>
    /// <remarks>
    /// The enumeration considers direct diagnosing syntaxs and members of top-level
    /// <see cref="BundleSyntax"/> collections, but it does not flatten deeper nested syntax hierarchies.
    /// Each yielded snapshot remains a reference to its configured syntax object, so mutating the returned
    /// values also mutates this runner configuration.
    /// </remarks>
    public IEnumerable<SnapshotSyntax> EnumerateSnapshotSyntaxs()
    {
        // Because this is an iterator, `NcSyntaxList` is read when enumeration starts, not when
        // the method is called. The count pattern covers both a null list and an empty one.
        var src = NcSyntaxList;
        if (src?.Count is not > 0) yield break;
        foreach (var element in src)
        {
            switch (element)
            { //direct
                case SnapshotSyntax eSyntax: yield return eSyntax; break;
                //in bundled
                case BundleSyntax { SyntaxList.Count: > 0 } bundledSyntax:
                    foreach (var diagnosingInBundled in bundledSyntax.SyntaxList.OfType<SnapshotSyntax>())
                        yield return diagnosingInBundled;
                    break;
            }
        }
    }
    /// <summary>
    /// Sets the enabled state of every <see cref="SnapshotSyntax"/> currently enumerated by
    /// <see cref="EnumerateSnapshotSyntaxs"/>.
    /// </summary>
    /// <param name="isEnabled">
    /// <see langword="true"/> to enable all enumerated diagnosing syntaxs; <see langword="false"/> to disable them.
    /// </param>
    /// <remarks>
    /// This operation is a no-op when <see cref="NcSyntaxList"/> does not contain enumerable
    /// <see cref="SnapshotSyntax"/> instances. The recognition scope matches
    /// <see cref="EnumerateSnapshotSyntaxs"/>, so deeper nested syntax hierarchies are not modified.
    /// </remarks>
    public void SetAllSnapshotSyntaxEnabled(bool isEnabled){
        // Enumerating and assigning `IsEnabled` in the same pass changes the configured syntax
        // objects in place. No new list is built.
        foreach (var satr in EnumerateSnapshotSyntaxs()) satr.IsEnabled = isEnabled;
    }
    #endregion
}
