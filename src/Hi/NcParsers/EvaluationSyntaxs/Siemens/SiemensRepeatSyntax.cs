/*
 * Executes a REPEAT by segmenting the current file again from the start label and prepending the
 * captured blocks to the first layer, once per pass. Build moves the RepeatParam section into the
 * top-level RepeatedKey record and checks the label and dependencies. Each pass then segments the
 * file up to the label, finds where the section ends, and collects those pieces. All passes are
 * prepended together at the end, so a failing pass inserts nothing.
 */
using System.Text.Json.Nodes;
using System.Xml.Linq;
using App.Localization;
using Hi.Common.Collections;
using Hi.Common.XmlUtils;
using Hi.NcParsers.Dependencys;
using Hi.NcParsers.Dependencys.SystemWired;
using Hi.NcParsers.ParsingSyntaxs;
using Hi.NcParsers.ParsingSyntaxs.Siemens;
using Hi.NcParsers.Syntaxs;

namespace Hi.NcParsers.EvaluationSyntaxs.Siemens;

/// <summary>
/// Program-section repetition "REPEAT start [end] P=count" (the RepeatParam section: Name, Interval,
/// Count). The blocks from the start label to the end label (without an end label, up to the REPEAT block)
/// are segmented again from the file and put before the rest of the program, Count times (once by default).
/// </summary>
public class SiemensRepeatSyntax : ISituNcSyntax
{
    /// <summary>Top-level record of the executed repetition.</summary>
    public const string RepeatedKey = "SiemensRepeated";

    public static void Reg(XFactory? factory = null)
    {
        factory ??= XFactory.Default;
        factory.Generators.TryAdd(XName, (src, baseDirectory, relFile, progress, args) => new SiemensRepeatSyntax());
    }
    public static string XName => "Siemens.RepeatSyntax";
    public SiemensRepeatSyntax() { }
    public SiemensRepeatSyntax(XElement? src) { }
    public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly) => new(XName);
    public string Name => XName;

    public void Build(LazyLinkedListNode<SyntaxPiece> syntaxPieceNode, List<INcDependency>? ncDependencyList, NcDiagnosticProgress? ncDiagnosticProgress)
    {
        var json = syntaxPieceNode.Value.JsonObject;
        var piece = syntaxPieceNode.Value;
        var nested = SoftNcUtil.GetNestedObject(json);
        if (nested?[SoftNcExtensionAccessors.RepeatParam] is not JsonObject section)
            return;
        nested.Remove(SoftNcExtensionAccessors.RepeatParam);
        SoftNcUtil.PruneEmptyEntries(json);
        json[RepeatedKey] = section;
        var from = section[SoftNcExtensionAccessors.Name]?.GetValue<string>();
        var to = section[SoftNcExtensionAccessors.Interval]?.GetValue<string>();
        // The count defaults to 1; a count of zero or below collects nothing, and an empty list is
        // prepended.
        var count = section[SoftNcExtensionAccessors.Count]?.GetValue<int>() ?? 1;
        var segmenter = ncDependencyList?.OfType<SegmenterDependency>().FirstOrDefault()?.Segmenter;
        var layer0 = ncDependencyList?.OfType<SyntaxPieceLayerDependency>().FirstOrDefault()?.Layers?.FirstOrDefault();
        var counter = ncDependencyList?.OfType<FileIndexCounterDependency>().FirstOrDefault();
        var baseDir = ncDependencyList?.OfType<ProjectFolderDependency>().FirstOrDefault()?.BaseDirectory;
        var filePath = piece.Sentence?.FilePath;
        if (string.IsNullOrEmpty(from) || segmenter is null || layer0 is null || counter is null
            || !LabelScanUtil.TryResolveSourcePath(ncDependencyList, filePath, baseDir, piece, ncDiagnosticProgress, out var absPath))
        {
            ncDiagnosticProgress?.ConfigurationErrorFmt(piece, LinearizationStatic.ConfigurationError,
                $"Siemens REPEAT {from} not linearized: no label, no segmenter/layer/file-index dependency, or {filePath} cannot be read.");
            return;
        }
        // The probes build the head index and the label on scanned pieces so that LabelOf can read
        // them.
        List<ISituNcSyntax> probes = [new HeadIndexSyntax(StringTable.CachedText341()), new SiemensLabelSyntax()];
        var repeated = new List<SyntaxPiece>();
        for (int pass = 0; pass < count; pass++)
        {
            // Sentence indices continue past the layer's last piece and past the pieces already
            // collected; each pass takes a new file index.
            var pieces = LabelScanUtil.SegmentAndSkipUntilLabel(segmenter, ncDependencyList, absPath, filePath!, counter.Allocate(),
                layer0.Last!.Value.SentenceIndex + 1 + repeated.Count, probes, jo => LabelOf(jo) == from?.ToUpperInvariant(), ncDiagnosticProgress);
            if (pieces is null)
            {
                ncDiagnosticProgress?.UnsupportedErrorFmt(piece, LinearizationStatic.UnsupportedCase, $"Siemens REPEAT: label {from} not found in {filePath}.");
                return;
            }
            var end = to is null ? pieces.TakeWhile(p => p.Sentence?.CharIndexSegment?.Begin?.LineIndex < piece.Sentence?.CharIndexSegment?.Begin?.LineIndex).Count() - 1 : -1;
            // With an end label, pieces from index 1 are probed one at a time in a one-node list
            // so their labels are parsed. The search stops at the first match, and the start label
            // at index 0 is not tested.
            for (int i = 1; end < 0 && i < pieces.Count; i++)
            {
                var bookmark = new LazyLinkedList<SyntaxPiece>().AddLast(pieces[i]);
                foreach (var probe in probes)
                    probe.Build(bookmark, null, ncDiagnosticProgress);
                if (LabelOf(pieces[i].JsonObject) == to!.ToUpperInvariant())
                    end = i;
            }
            if (end < 0)
            {
                ncDiagnosticProgress?.UnsupportedErrorFmt(piece, LinearizationStatic.UnsupportedCase, $"Siemens REPEAT: end label {to} not found after {from} in {filePath}.");
                return;
            }
            // Pieces 0 through end are taken, both labelled blocks included.
            repeated.AddRange(pieces.Take(end + 1));
        }
        // Prepending makes the repeated blocks run right after the REPEAT block.
        layer0.PrependSource(repeated);
    }

    /// <summary>
    /// Labels are upper-cased on both sides, so matching ignores case.
    /// </summary>
    static string? LabelOf(JsonObject jo) => jo[SiemensLabelSyntax.LabelKey]?[DynamicXml.Et]?.GetValue<string>()?.ToUpperInvariant();
}
