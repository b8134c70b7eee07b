/*
 * Turns a Siemens sub-program call into the called file's blocks. The call comes from the parsed
 * call section, or from a block whose unparsed text is a single identifier, and is resolved
 * through FilePatterns. A resolved call within the depth limit is recorded under CalleeKey. The
 * file's pieces are then prepended to the first layer, produced lazily by CallPasses for Count
 * passes. Each produced piece gets its own copy of the callee record and of the pushed call stack,
 * whose frame count is the depth checked at nested calls. A bare identifier that resolves to no
 * file is left as ordinary text.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Hi.Common.Collections;
using Hi.Common.Messages;
using Hi.Common.PathUtils;
using Hi.Common.XmlUtils;
using Hi.NcParsers.Dependencys;
using Hi.NcParsers.Dependencys.Generic;
using Hi.NcParsers.Dependencys.SystemWired;
using Hi.NcParsers.ParsingSyntaxs.Siemens;
using Hi.NcParsers.Segmenters;
using Hi.NcParsers.Syntaxs;

namespace Hi.NcParsers.EvaluationSyntaxs.Siemens;

/// <summary>
/// Siemens sub-program call: the nested <see cref="SiemensCallStatementSyntax.CallKey"/> section
/// (Name, Count), or a block whose only remaining word names a program file. The file (found by
/// <see cref="FilePatterns"/> in the sub-program folder) is segmented and put before the rest of the
/// program Count times, each piece carrying the pushed call stack; a return
/// (<see cref="SiemensSubProgramReturnSyntax"/>) ends a pass early.
/// </summary>
public class SiemensSubProgramCallSyntax : ISituNcSyntax
{
    /// <summary>
    /// Depth is the number of frames on the calling block; a call is refused once that number
    /// reaches the limit.
    /// </summary>
    public const int DefaultMaxCallDepth = 16;
    /// <summary>Top-level record of the executed call (Name, Count, file).</summary>
    public const string CalleeKey = "SiemensCallee";
    public const string FileKey = "File", NotExecutedKey = "NotExecuted";
    /// <summary>
    /// Name patterns with {0} for the called name: with .SPF, with .MPF, or as written.
    /// </summary>
    static readonly string[] DefaultFilePatterns = ["{0}.SPF", "{0}.MPF", "{0}"];
    /// <summary>
    /// A single identifier: a letter or underscore, then word characters. "L100" matches, "L100 P2"
    /// does not.
    /// </summary>
    static readonly Regex BareNameRegex = new(@"^[A-Za-z_]\w*$", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    public static void Reg(XFactory? factory = null)
    {
        factory ??= XFactory.Default;
        factory.Generators.TryAdd(XName, (src, baseDirectory, relFile, progress, args) => new SiemensSubProgramCallSyntax(src));
    }
    public static string XName => "Siemens.SubProgramCallSyntax";
    public List<string> FilePatterns { get; set; } = [.. DefaultFilePatterns];
    public int MaxCallDepth { get; set; } = DefaultMaxCallDepth;

    public SiemensSubProgramCallSyntax() { }
    /// <summary>
    /// A FilePatterns element, holding repeated FilePatterns children, replaces the default list
    /// entirely. An unparsable MaxCallDepth keeps the default.
    /// </summary>
    public SiemensSubProgramCallSyntax(XElement? src)
    {
        if (src?.Element(nameof(FilePatterns)) is { } patterns)
            FilePatterns = patterns.Elements(nameof(FilePatterns)).Select(e => e.Value).ToList();
        if (int.TryParse(src?.Element(nameof(MaxCallDepth))?.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var depth))
            MaxCallDepth = depth;
    }
    /// <summary>
    /// Writes the same nesting that the XML constructor reads.
    /// </summary>
    public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
        => new(XName, new XElement(nameof(FilePatterns), FilePatterns.Select(p => new XElement(nameof(FilePatterns), p))),
            new XElement(nameof(MaxCallDepth), MaxCallDepth.ToString(CultureInfo.InvariantCulture)));
    public string Name => XName;

    public void Build(LazyLinkedListNode<SyntaxPiece> syntaxPieceNode, List<INcDependency>? ncDependencyList, NcDiagnosticProgress? ncDiagnosticProgress)
    {
        var json = syntaxPieceNode.Value.JsonObject;
        var piece = syntaxPieceNode.Value;
        var nested = SoftNcUtil.GetNestedObject(json);
        string? name;
        int count = 1;
        var bare = false;
        if (nested?[SiemensCallStatementSyntax.CallKey] is JsonObject call)
        {
            name = call[SiemensCallStatementSyntax.CallName]?.ToString();
            // The count falls back to 1 when it is absent or does not parse.
            count = SoftNcUtil.GetParsedInt(call, SiemensCallStatementSyntax.Count, piece, ncDiagnosticProgress!) ?? 1;
            nested.Remove(SiemensCallStatementSyntax.CallKey);
            SoftNcUtil.PruneEmptyEntries(json);
        }
        else if (json[SoftNcUtil.UnparsedTextPath]?.GetValue<string>()?.Trim() is { } rest && BareNameRegex.IsMatch(rest))
        {
            name = rest;
            bare = true;
        }
        else
            return;
        if (string.IsNullOrEmpty(name))
            return;

        var baseDir = ncDependencyList?.OfType<ProjectFolderDependency>().FirstOrDefault()?.BaseDirectory;
        var folder = ncDependencyList?.OfType<SubProgramFolderConfig>().FirstOrDefault()?.InternalFolder;
        // Without a configured sub-program folder, the folder of the calling file is searched
        // first. The configured folder is then tried as a fallback.
        var callFolder = string.IsNullOrEmpty(folder) ? System.IO.Path.GetDirectoryName(piece.Sentence?.FilePath) : folder;
        var resolved = MacroFileResolver.Resolve(callFolder!, name, baseDir!, FilePatterns)
            ?? MacroFileResolver.Resolve(folder!, name, baseDir!, FilePatterns);
        // An unresolved bare word returns before anything is written, so its text stays for other
        // syntaxes.
        if (bare && resolved is null)
            return;
        var callee = new JsonObject { [SiemensCallStatementSyntax.CallName] = name, [SiemensCallStatementSyntax.Count] = count };
        json[CalleeKey] = callee;
        // The identifier is consumed, so the unparsed text is cleared.
        if (bare)
            SoftNcUtil.SetAndTrimUnparsedText(json, null);
        if (resolved is null)
        {
            // An explicit call whose file is missing stays recorded, marked not executed, with an
            // error.
            callee[NotExecutedKey] = true;
            ncDiagnosticProgress?.ConfigurationErrorFmt(piece, LinearizationStatic.ConfigurationError,
                $"Siemens sub-program {name} not found (folder {folder}, base {baseDir}, patterns {string.Join(", ", FilePatterns)}).");
            return;
        }
        // The depth is the frame count of the call stack this block already carries; none counts
        // as 0.
        var depth = (json[CallStackUtil.CallStackKey]?[CallStackUtil.FramesKey] as JsonArray)?.Count ?? 0;
        var segmenter = ncDependencyList?.OfType<SegmenterDependency>().FirstOrDefault()?.Segmenter;
        var layers = ncDependencyList?.OfType<SyntaxPieceLayerDependency>().FirstOrDefault()?.Layers;
        if (depth >= MaxCallDepth || segmenter is null || layers is null || layers.Count == 0)
        {
            callee[NotExecutedKey] = true;
            ncDiagnosticProgress?.UnsupportedWarningFmt(piece, LinearizationStatic.UnsupportedCase,
                $"Siemens sub-program {name} not called: call depth {depth} (limit {MaxCallDepth}) or no segmenter/layer dependency.");
            return;
        }
        callee[FileKey] = resolved.Value.FileName;
        // The pushed stack is built from this block's current stack and its file path.
        var callStack = CallStackUtil.BuildPushedCallStack(json, piece.Sentence?.FilePath!);
        // CallPasses is an iterator, so the file is read and segmented only as the layer pulls
        // pieces.
        layers[0].PrependSource(CallPasses(resolved.Value, count, callee, callStack, segmenter, ncDependencyList!,
            layers[0].Last!.Value.SentenceIndex + 1, ncDiagnosticProgress!));
    }

    /// <summary>
    /// Each pass reads and segments the file again, and sentence indices keep increasing across
    /// passes. Cancellation is checked before each pass and passed to the segmenter. A piece that
    /// carries the return marker is still yielded, then ends its pass, and the next pass starts.
    /// Without a counter, file index 0 is used.
    /// </summary>
    static IEnumerable<SyntaxPiece> CallPasses(MacroFileResolver.ResolvedFile file, int count, JsonObject callee, JsonObject callStack,
        ISegmenter segmenter, List<INcDependency> deps, int sentenceIndex, NcDiagnosticProgress diag)
    {
        var fileIndexCounter = deps.OfType<FileIndexCounterDependency>().FirstOrDefault();
        var ct = CancellationTokenDependency.TokenOf(deps);
        for (int pass = 0; pass < count && !ct.IsCancellationRequested; pass++)
        {
            var lines = MacroFileResolver.ReadLines(fileIndexCounter?.Allocate() ?? 0,
                PathPolicy.Current.Resolve(null, file.AbsPath, PathAccess.Read), file.RelPath);
            foreach (var sub in SoftNcRunner.SegmentSyntaxPieces(segmenter, deps, lines, sentenceIndex, diag, ct))
            {
                sentenceIndex = sub.SentenceIndex + 1;
                // A deep clone per piece gives each piece its own callee and call-stack objects.
                sub.JsonObject[CalleeKey] = callee.DeepClone();
                sub.JsonObject[CallStackUtil.CallStackKey] = callStack.DeepClone();
                yield return sub;
                if (sub.JsonObject[SiemensSubProgramReturnSyntax.ReturnedKey] is not null)
                    break;
            }
        }
    }
}
