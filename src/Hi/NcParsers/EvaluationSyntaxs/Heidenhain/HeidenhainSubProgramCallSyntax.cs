/*
 * Expands Heidenhain label calls and subprogram calls into the stream of parsed pieces that
 * follows the calling piece. Build reads the pending call entry from the piece's nested JSON and
 * sends it down one of three paths. A subprogram call reads a resolved macro file lazily. A plain
 * label call rescans the current file from the matching label through the return label. A repeated
 * call copies the lines between the label and the call line once per repetition. Each path stamps
 * the inserted pieces with copies of the call frame and call stack, prepends them to the first
 * layer, removes the call entry and records the frame on the calling piece; failures remove the
 * entry and report a diagnostic.
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using System.Xml.Linq;
using Hi.Common.Collections;
using Hi.Common.Messages;
using Hi.Common.PathUtils;
using Hi.Common.XmlUtils;
using Hi.NcParsers.Dependencys;
using Hi.NcParsers.Dependencys.Generic;
using Hi.NcParsers.Dependencys.SystemWired;
using Hi.NcParsers.ParsingSyntaxs;
using Hi.NcParsers.ParsingSyntaxs.CommentSyntaxs;
using Hi.NcParsers.ParsingSyntaxs.Heidenhain;
using Hi.NcParsers.Segmenters;
using Hi.NcParsers.Syntaxs;
using StringTable = App.Localization.Resources2.StringTable;

namespace Hi.NcParsers.EvaluationSyntaxs.Heidenhain;

/// <summary>
/// Heidenhain の内蔵サブルーチンコール構文（L / L CALL）を Build する Syntax。
/// </summary>
public class HeidenhainSubProgramCallSyntax : ISituNcSyntax
{
    #region StaticMembers

    /// <summary>
    /// The defaults are spread into a new list for each instance, so editing one instance's
    /// FilePatterns never changes this shared array.
    /// </summary>
    private static readonly string[] s_defaultFilePatterns = ["{}/H.I", "{}.H", "{}.I"];

    /// <summary>
    /// A null factory falls back to XFactory.Default. TryAdd keeps any generator already registered
    /// under XName, so registering twice is harmless.
    /// </summary>
    public static void Reg(XFactory factory = null!)
    {
        factory ??= XFactory.Default;
        factory.Generators.TryAdd(XName, (e, d, mp, p, args) => new HeidenhainSubProgramCallSyntax(e, d, p));
    }

    public static string XName => "Hi.NcParsers.EvaluationSyntaxs.Heidenhain.HeidenhainSubProgramCallSyntax";

    #endregion

    /// <summary>ネスト深さ（サブプログラム呼出しのスタック長）の既定上限。</summary>
    public const int DefaultMaxCallDepth = 32;

    /// <summary>REP に指定できる繰り返し回数の上限。</summary>
    public const int MaxRepetitions = 65534;

    /// <summary>
    /// This key stores the frame kind in call entries, in the frame objects installed on inserted
    /// pieces and in skipped-frame records.
    /// </summary>
    public const string FrameKindKey = "Kind";

    /// <summary>
    /// Writes the configuration in the shape the XML constructor reads back. MaxCallDepth uses the
    /// invariant culture, and each probe syntax serializes itself.
    /// </summary>
    public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
        => new(XName,
            new XElement("FilePatterns", FilePatterns!.Select(p => new XElement("FilePattern", p))),
            new XElement("MaxCallDepth", MaxCallDepth.ToString(CultureInfo.InvariantCulture)),
            new XElement("LabelProbeSyntaxes", LabelProbeSyntaxes?.Select(e => e?.MakeXmlSource(baseDirectory, relFile, exhibitionOnly))));

    public HeidenhainSubProgramCallSyntax()
    {
        FilePatterns = [.. s_defaultFilePatterns];
        MaxCallDepth = DefaultMaxCallDepth;
        // The probe chain trims tildes, strips `//` and `;` tail comments and a leading N index
        // before the LBL syntax reads the line.
        LabelProbeSyntaxes = [
            new HeidenhainTildeTrimSyntax(),
            new TailCommentSyntax(["//", ";"]),
            new HeadIndexSyntax("N"),
            new HeidenhainLblSyntax(),
        ];
    }

    /// <summary>
    /// Starts from the parameterless defaults; a null source leaves them all in place.
    /// </summary>
    public HeidenhainSubProgramCallSyntax(XElement src, string baseDirectory, IProgress<IMessage>? progress)
        : this()
    {
        if (src is null) return;
        // Only a missing FilePatterns element restores the defaults. An element with no
        // FilePattern children yields an empty pattern list.
        FilePatterns = src.Element("FilePatterns")?.Elements("FilePattern")
            .Select(e => e.Value).ToList() ?? [.. s_defaultFilePatterns];
        // A missing, empty or non-integer value keeps DefaultMaxCallDepth.
        var md = src.Element("MaxCallDepth")?.Value;
        if (!string.IsNullOrEmpty(md) &&
            int.TryParse(md, NumberStyles.Integer, CultureInfo.InvariantCulture, out var depth)) MaxCallDepth = depth;
        // The probe list is replaced only when the element exists. Entries that cannot be loaded
        // are skipped rather than failing the whole load.
        var probe = src.Element("LabelProbeSyntaxes");
        if (probe is not null)
            LabelProbeSyntaxes = XFactory.GenListSkippingUnloadable<ISituNcSyntax>(
                probe.Elements(), baseDirectory, progress, exhibitionOnly: true);
    }

    public string Name => XName;

    #region Configuration

    /// <summary>
    /// サブプログラムのファイル名パターン（{} が呼び出し名に置き換わる）。
    /// </summary>
    public List<string> FilePatterns { get; set; } = [.. s_defaultFilePatterns];

    /// <summary>
    /// ネスト深さの上限。
    /// 上限を超えた呼び出しは展開しないでスキップし、警告を出す。
    /// </summary>
    public int MaxCallDepth { get; set; } = DefaultMaxCallDepth;

    /// <summary>
    /// ラベル行を判定するために各行へ適用する構文のリスト。
    /// </summary>
    public List<ISituNcSyntax?>? LabelProbeSyntaxes { get; set; }

    #endregion

    /// <summary>
    /// Checks run in this order: missing target, subprogram kind, call to the return label, invalid
    /// REP, REP above MaxRepetitions, repeated call, then plain label call. Any kind other than the
    /// subprogram kind is treated as a label call.
    /// </summary>
    public void Build(LazyLinkedListNode<SyntaxPiece> syntaxPieceNode, List<INcDependency>? ncDependencyList,
        NcDiagnosticProgress? ncDiagnosticProgress)
    {
        var jo = syntaxPieceNode.Value.JsonObject;
        var currentSoft = SoftNcUtil.GetNestedObject(jo);
        // A piece without a call entry is left untouched.
        var calls = currentSoft?[StringTable.CallKey()] as JsonObject;
        if (calls == null) return;
        var kind = calls[FrameKindKey]?.GetValue<string>();
        var arg = calls[StringTable.ArgumentKey()]?.GetValue<string>();
        // Subprogram names are only trimmed. Label names are normalized so that " \"05\" " becomes
        // "5", which HasLabel compares the same way.
        var name = (kind == StringTable.SubProgramKind()) ? arg?.Trim() : NormalizeFileToken(arg);
        var rep = calls[StringTable.RepetitionKey()]?.GetValue<string>();
        var syntaxPiece = syntaxPieceNode.Value;
        // A call with no usable target is reported, and its entry is removed so it is not handled
        // again.
        if (string.IsNullOrEmpty(name))
        {
            ncDiagnosticProgress?.SystemError(syntaxPiece, StringTable.MissingCallTargetCode(), StringTable.MissingCallTargetText());
            PopSubGrammarFrame(currentSoft, jo);
            return;
        }
        if (kind == StringTable.SubProgramKind())
        {
            HandleSubProgram(jo, currentSoft, name, syntaxPieceNode, ncDependencyList, ncDiagnosticProgress);
            return;
        }
        // A direct call to the return label is warned about and recorded as a skipped label frame.
        if (name == StringTable.ReturnLabel())
        {
            ncDiagnosticProgress?.ValidationWarning(syntaxPiece, StringTable.ReturnLabelCallCode(), StringTable.ReturnLabelCallText());
            PopSubGrammarFrame(currentSoft, jo);
            MarkSkippedFrame(jo, StringTable.LabelKey(), name);
            return;
        }
        // When rep is null, repeat stays 0 and the plain label path is taken later. REP "0" or REP
        // "x" fails this test.
        var repeat = 0;
        if (rep != null && (!int.TryParse(rep, out repeat) || repeat < 1))
        {
            ncDiagnosticProgress?.ValidationWarningFmt(syntaxPiece, StringTable.InvalidRepetitionCode(),
                $"NC 構文エラー: 激カウントスキップ番号が表完で声かけない（\"{name}\" REP \"{rep}\"）. 文脈に応じて非実行/経路否定として扱え.");
            PopSubGrammarFrame(currentSoft, jo);
            MarkSkippedFrame(jo, StringTable.LabelKey(), name);
            return;
        }
        // For example, REP 70000 is above MaxRepetitions, so the call is skipped instead of being
        // unrolled.
        if (rep != null && repeat > MaxRepetitions)
        {
            ncDiagnosticProgress?.UnsupportedWarningFmt(syntaxPiece, StringTable.TooManyRepetitionsCode(),
                $"サポートされていないレッドカード（スキップループの激カウントリソースは 16 bit）: \"{name}\" REP {repeat}（上限 {MaxRepetitions}）.");
            PopSubGrammarFrame(currentSoft, jo);
            MarkSkippedFrame(jo, StringTable.LabelKey(), name);
            return;
        }
        if (rep != null)
        {
            HandleLoop(jo, currentSoft, name, repeat, syntaxPieceNode, ncDependencyList, ncDiagnosticProgress);
            return;
        }
        HandleLabelCall(jo, currentSoft, name, syntaxPieceNode, ncDependencyList, ncDiagnosticProgress);
    }

    #region HandleSubProgram

    /// <summary>
    /// Resolves the subprogram to a macro file and prepends a lazy stream of its pieces, each
    /// carrying a frame that names the called file.
    /// </summary>
    private void HandleSubProgram(
        JsonObject node, JsonObject? currentSoft, string name,
        LazyLinkedListNode<SyntaxPiece> syntaxPieceNode,
        List<INcDependency>? ncDependencyList,
        NcDiagnosticProgress? ncDiagnosticProgress)
    {
        var syntaxPiece = syntaxPieceNode.Value;
        // The depth check comes first, so an over-deep call never touches the file system.
        if (CheckCallDepthExceeded(node, name, syntaxPiece, ncDiagnosticProgress))
        {
            PopSubGrammarFrame(currentSoft, node);
            MarkSkippedFrame(node, StringTable.SubProgramKind(), name);
            return;
        }

        // The first ProjectFolderDependency and the first SubProgramFolderConfig supply the search
        // roots; either may be null.
        var baseDir = ncDependencyList?.OfType<ProjectFolderDependency>().FirstOrDefault()?.BaseDirectory;
        var internalFolder = ncDependencyList?.OfType<SubProgramFolderConfig>().FirstOrDefault()?.InternalFolder;
        var resolved = MacroFileResolver.ResolveWithPatterns(internalFolder, name, baseDir, FilePatterns!,
            ncDiagnosticProgress?.AsMessageSink(syntaxPiece));
        // An unresolved file leaves the call unexpanded, and the warning lists both search roots.
        if (resolved == null)
        {
            PopSubGrammarFrame(currentSoft, node);
            MarkSkippedFrame(node, StringTable.SubProgramKind(), name);
            ncDiagnosticProgress?.UnsupportedWarningFmt(syntaxPiece, StringTable.MacroFileNotFoundCode(),
                $"L CALL: サブプログラム \"{name}\" のマクロファイルが見つからない（param \"{StringTable.InternalFolderOptionName()}\" \"{internalFolder}\", param \"{StringTable.BaseDirectoryOptionName()}\" \"{baseDir}\"）. L CALL PGM は報告しない.");
            return;
        }
        var resolvedFile = resolved.Value;

        // GetDataAndBuild has already removed the call entry when it fails.
        if (!GetDataAndBuild(node, currentSoft, StringTable.SubProgramContextPrefix() + name, ncDependencyList, syntaxPiece, ncDiagnosticProgress,
                out var segmenter, out var layers, out var fileIndexCounter))
            return;

        var callNode = new JsonObject
        {
            [FrameKindKey] = StringTable.SubProgramKind(),
            [StringTable.ArgumentKey()] = name,
            [StringTable.CalledFileKey()] = resolvedFile.FileName,
        };
        // The pushed stack takes the caller's file path. Its top frame is then marked with a
        // pending exit of the subprogram kind.
        var callStackJo = CallStackUtil.BuildPushedCallStack(node, syntaxPiece.Sentence?.FilePath);
        UpdatePendingExit(callStackJo, StringTable.SubProgramKind());
        // Sentence indices continue after the last piece of layer 0. If that piece has index 41,
        // the macro file starts at 42.
        layers![0].PrependSource(ReadPartiallyStream(resolvedFile, callNode, callStackJo, fileIndexCounter, segmenter,
            ncDependencyList, layers[0].Last.Value.SentenceIndex + 1, ncDiagnosticProgress,
            CancellationTokenDependency.TokenOf(ncDependencyList)));

        PopSubGrammarFrame(currentSoft, node);
        // The calling piece keeps its own clone of the frame, separate from the copies installed
        // on the body pieces.
        node[StringTable.CachedString855()] = (JsonObject)callNode.DeepClone();
    }

    /// <summary>
    /// マクロファイルを読み取り、区切った各 SyntaxPiece に呼出しフレームを付けて順に出力するストリーム。
    /// </summary>
    private static IEnumerable<SyntaxPiece> ReadPartiallyStream(
        MacroFileResolver.ResolvedFile resolved, JsonObject callNode, JsonObject? startupFrameJo,
        FileIndexCounterDependency? fileIndexCounter, ISegmenter? segmenter,
        List<INcDependency>? ncDependencyList, int firstSentenceIndex,
        NcDiagnosticProgress? ncDiagnosticProgress, CancellationToken ct)
    {
        // This is an iterator, so nothing below runs until layer 0 enumerates it. Cancellation is
        // checked once here and again inside SegmentSyntaxPieces.
        if (ct.IsCancellationRequested)
            yield break;
        // The file index is allocated when the stream is enumerated, not when the call is built.
        // Without a counter it is 0.
        var macroFileIndex = fileIndexCounter?.Allocate() ?? 0;
        var lines = MacroFileResolver.ReadLines(macroFileIndex,
            PathPolicy.Current.Resolve(null, resolved.AbsPath, PathAccess.Read), resolved.RelPath);
        foreach (var current in SoftNcRunner.SegmentSyntaxPieces(
                     segmenter!, ncDependencyList, lines, firstSentenceIndex, ncDiagnosticProgress, ct))
        {
            // Each piece gets deep clones, so later edits to one piece's frame or stack do not
            // leak into its siblings.
            InstallCallStackJo(current, callNode, startupFrameJo);
            yield return current;
        }
    }

    #endregion

    #region HandleLabelCall

    /// <summary>
    /// Expands a call to a label in the current file: the body from the label up to and including
    /// the next return label is prepended once.
    /// </summary>
    private void HandleLabelCall(
        JsonObject node, JsonObject? currentSoft, string name,
        LazyLinkedListNode<SyntaxPiece> syntaxPieceNode,
        List<INcDependency>? ncDependencyList,
        NcDiagnosticProgress? ncDiagnosticProgress)
    {
        var syntaxPiece = syntaxPieceNode.Value;
        if (CheckCallDepthExceeded(node, StringTable.LabelCallContextPrefix() + name, syntaxPiece, ncDiagnosticProgress))
        {
            PopSubGrammarFrame(currentSoft, node);
            MarkSkippedFrame(node, StringTable.LabelKey(), name);
            return;
        }
        if (!TryScanLabelBody(node, currentSoft, name, syntaxPieceNode, ncDependencyList, ncDiagnosticProgress,
                out var bodyPieces, out var layers, out var filePath))
            return;

        var closingIndex = -1;
        // The scan starts at 1, so the first piece of the body is never taken as the closing
        // label.
        for (var scan = 1; scan < bodyPieces!.Count; scan++)
        {
            if (ExtractLblLabel(bodyPieces[scan]) == StringTable.ReturnLabel())
            {
                closingIndex = scan;
                break;
            }
        }
        // A label body without a return label is not expanded at all.
        if (closingIndex < 0)
        {
            PopSubGrammarFrame(currentSoft, node);
            MarkSkippedFrame(node, StringTable.LabelKey(), name);
            ncDiagnosticProgress?.UnsupportedWarningFmt(syntaxPiece, StringTable.ReturnLabelNotFoundCode(),
                FormattableStringFactory.Create(StringTable.ReturnLabelNotFoundFormat(), name));
            return;
        }

        var callNode = new JsonObject
        {
            [FrameKindKey] = StringTable.LabelKey(),
            [StringTable.ArgumentKey()] = name,
        };
        // The stack is pushed with the current file's path because the body comes from the same
        // file.
        var callStackJo = CallStackUtil.BuildPushedCallStack(node, filePath);
        UpdatePendingExit(callStackJo, StringTable.LabelKey());
        // If bodyPieces is [LBL 3, L X+1, LBL 0, …], closingIndex is 2 and the slice holds three
        // pieces, the closing label included.
        var slice = bodyPieces.GetRange(0, closingIndex + 1);
        foreach (var s in slice)
            InstallCallStackJo(s, callNode, callStackJo);
        layers![0].PrependSource(slice);
        PopSubGrammarFrame(currentSoft, node);
        node[StringTable.CachedString855()] = (JsonObject)callNode.DeepClone();
    }

    #endregion

    #region HandleLoop

    /// <summary>
    /// Unrolls a repeated label call. Each pass copies the lines from the label up to the line of
    /// the calling sentence, so the repeated block must sit above the call.
    /// </summary>
    private void HandleLoop(
        JsonObject node, JsonObject? currentSoft, string name, int repeat,
        LazyLinkedListNode<SyntaxPiece> syntaxPieceNode,
        List<INcDependency>? ncDependencyList,
        NcDiagnosticProgress? ncDiagnosticProgress)
    {
        var syntaxPiece = syntaxPieceNode.Value;
        if (CheckCallDepthExceeded(node,
                $"{StringTable.LabelCallContextPrefix()}{name}{StringTable.RepetitionSeparator()}{repeat}",
                syntaxPiece, ncDiagnosticProgress))
        {
            PopSubGrammarFrame(currentSoft, node);
            MarkSkippedFrame(node, StringTable.LabelKey(), name);
            return;
        }
        // If the calling sentence has no line position, the limit is -1, no piece qualifies, and
        // the empty-repetition warning is raised.
        var lineLimit = syntaxPiece.Sentence?.CharIndexSegment?.Begin?.LineIndex ?? -1;
        var callNode = new JsonObject
        {
            [FrameKindKey] = StringTable.LabelKey(),
            [StringTable.ArgumentKey()] = name,
            [StringTable.RepetitionCountKey()] = repeat,
        };
        // Unlike the other paths, the existing call stack is reused without a push or a pending
        // exit, so a loop does not add to the nesting depth.
        var callStackJo = node[StringTable.CallStackKey()] as JsonObject;
        var repeatedPieces = new List<SyntaxPiece>();
        List<LazyLinkedList<SyntaxPiece>>? layers = null;
        var cancellationToken = CancellationTokenDependency.TokenOf(ncDependencyList);
        // Every pass rescans the file, so each repetition gets its own piece objects rather than
        // shared references.
        for (var pass = 0; pass < repeat; pass++)
        {
            if (cancellationToken.IsCancellationRequested)
            {
                PopSubGrammarFrame(currentSoft, node);
                MarkSkippedFrame(node, StringTable.LabelKey(), name);
                return;
            }
            if (!TryScanLabelBody(node, currentSoft, name, syntaxPieceNode, ncDependencyList, ncDiagnosticProgress,
                    out var bodyPieces, out layers, out _))
                return;
            var passPieces = bodyPieces!
                .TakeWhile(p => p.Sentence?.CharIndexSegment?.Begin?.LineIndex is int lineIndex && lineIndex < lineLimit)
                .ToList();
            if (passPieces.Count == 0)
            {
                PopSubGrammarFrame(currentSoft, node);
                MarkSkippedFrame(node, StringTable.LabelKey(), name);
                ncDiagnosticProgress?.ValidationWarningFmt(syntaxPiece, StringTable.EmptyRepetitionCode(),
                    FormattableStringFactory.Create(StringTable.EmptyRepetitionFormat(), name, repeat, name));
                return;
            }
            foreach (var s in passPieces)
                InstallCallStackJo(s, callNode, callStackJo);
            repeatedPieces.AddRange(passPieces);
        }
        // repeat is at least 1 here, so the loop ran and assigned layers.
        layers![0].PrependSource(repeatedPieces);
        PopSubGrammarFrame(currentSoft, node);
        node[StringTable.CachedString855()] = (JsonObject)callNode.DeepClone();
    }

    #endregion

    #region Helper

    /// <summary>
    /// Locates the label in the source file of the calling piece. On success, bodyPieces starts at
    /// the matching label and runs on through the file.
    /// </summary>
    private bool TryScanLabelBody(
        JsonObject node, JsonObject? currentSoft, string name,
        LazyLinkedListNode<SyntaxPiece> syntaxPieceNode,
        List<INcDependency>? ncDependencyList,
        NcDiagnosticProgress? ncDiagnosticProgress,
        out List<SyntaxPiece>? bodyPieces,
        out List<LazyLinkedList<SyntaxPiece>>? layers,
        out string? filePath)
    {
        bodyPieces = null;
        var syntaxPiece = syntaxPieceNode.Value;
        filePath = syntaxPiece.Sentence?.FilePath;
        layers = null;
        var baseDir = ncDependencyList?.OfType<ProjectFolderDependency>().FirstOrDefault()?.BaseDirectory;
        // A source path that cannot be resolved is a configuration error and is recorded as a
        // skipped label frame.
        if (!LabelScanUtil.TryResolveSourcePath(ncDependencyList, filePath, baseDir, syntaxPiece, ncDiagnosticProgress,
                out var sourcePath))
        {
            ncDiagnosticProgress?.ConfigurationErrorFmt(syntaxPiece, StringTable.SourcePathUnresolvedCode(),
                FormattableStringFactory.Create(StringTable.SourcePathUnresolvedFormat(), name, filePath, baseDir));
            PopSubGrammarFrame(currentSoft, node);
            MarkSkippedFrame(node, StringTable.LabelKey(), name);
            return false;
        }
        if (!GetDataAndBuild(node, currentSoft, StringTable.LabelScanContextPrefix() + name, ncDependencyList, syntaxPiece,
                ncDiagnosticProgress, out var segmenter, out layers, out var fileIndexCounter))
            return false;
        // Each scan takes a fresh file index, or 0 when there is no counter.
        var fileIndex = fileIndexCounter?.Allocate() ?? 0;
        // Pieces are numbered after the last piece of layer 0. Each line is run through
        // LabelProbeSyntaxes, and HasLabel decides where the body starts.
        bodyPieces = LabelScanUtil.SegmentAndSkipUntilLabel(segmenter, ncDependencyList, sourcePath, filePath, fileIndex,
            layers![0].Last.Value.SentenceIndex + 1, LabelProbeSyntaxes, jo => HasLabel(jo, name), ncDiagnosticProgress);
        // Null means no line carried the label.
        if (bodyPieces == null)
        {
            PopSubGrammarFrame(currentSoft, node);
            MarkSkippedFrame(node, StringTable.LabelKey(), name);
            ncDiagnosticProgress?.UnsupportedErrorFmt(syntaxPiece, StringTable.LabelNotFoundCode(),
                FormattableStringFactory.Create(StringTable.LabelNotFoundFormat(), name, name, filePath));
            return false;
        }
        return true;
    }

    /// <summary>
    /// Gathers the segmenter, layers and file index counter from the dependency list. Only the
    /// segmenter and a non-empty layer list are required. On failure it removes the call entry but
    /// leaves no skipped-frame record.
    /// </summary>
    private bool GetDataAndBuild(
        JsonObject node, JsonObject? currentSoft, string context,
        List<INcDependency>? ncDependencyList, SyntaxPiece syntaxPiece,
        NcDiagnosticProgress? ncDiagnosticProgress,
        out ISegmenter? segmenter,
        out List<LazyLinkedList<SyntaxPiece>>? layers,
        out FileIndexCounterDependency? fileIndexCounter)
    {
        segmenter = ncDependencyList?.OfType<SegmenterDependency>().FirstOrDefault()?.Segmenter;
        layers = ncDependencyList?.OfType<SyntaxPieceLayerDependency>().FirstOrDefault()?.Layers;
        fileIndexCounter = ncDependencyList?.OfType<FileIndexCounterDependency>().FirstOrDefault();
        if (segmenter == null)
        {
            ncDiagnosticProgress?.ConfigurationErrorFmt(syntaxPiece, StringTable.MissingSegmenterCode(),
                FormattableStringFactory.Create(StringTable.MissingDependencyFormat(), StringTable.SegmenterDependencyName(), context));
            PopSubGrammarFrame(currentSoft, node);
            return false;
        }
        if (layers == null || layers.Count == 0)
        {
            ncDiagnosticProgress?.ConfigurationErrorFmt(syntaxPiece, StringTable.MissingLayersCode(),
                FormattableStringFactory.Create(StringTable.MissingDependencyFormat(), StringTable.LayerDependencyName(), context));
            PopSubGrammarFrame(currentSoft, node);
            return false;
        }
        return true;
    }

    /// <summary>
    /// Depth is the frame count of the piece's call stack, or 0 without one. With MaxCallDepth 32,
    /// a call at depth 31 proceeds and one at depth 32 is rejected.
    /// </summary>
    private bool CheckCallDepthExceeded(JsonObject node, string context, SyntaxPiece syntaxPiece,
        NcDiagnosticProgress? ncDiagnosticProgress)
    {
        var frames = node[StringTable.CallStackKey()]?[StringTable.FramesKey()] as JsonArray;
        var depth = frames?.Count ?? 0;
        if (depth < MaxCallDepth)
            return false;
        ncDiagnosticProgress?.UnsupportedWarningFmt(syntaxPiece, StringTable.CallDepthExceededCode(),
            FormattableStringFactory.Create(StringTable.CallDepthExceededFormat(), context, depth, "MaxCallDepth", MaxCallDepth));
        return true;
    }

    private string? ExtractLblLabel(SyntaxPiece syntaxPiece)
    {
        // Runs the probe chain on a one-node list wrapping the piece, which writes the probe
        // results into the piece's own JSON before the label is read back.
        var probeNode = new LazyLinkedList<SyntaxPiece>().AddLast(syntaxPiece);
        foreach (var probeSyntax in LabelProbeSyntaxes!)
            probeSyntax?.Build(probeNode, null, null);
        return NormalizeFileToken(SoftNcUtil.GetNestedObject(syntaxPiece.JsonObject)?[StringTable.LabelKey()]?.AsObject()
            ?[StringTable.ArgumentKey()]?.GetValue<string>());
    }

    private bool HasLabel(JsonObject jo, string label)
    {
        var found = NormalizeFileToken(SoftNcUtil.GetNestedObject(jo)?[StringTable.LabelKey()]?.AsObject()
            ?[StringTable.ArgumentKey()]?.GetValue<string>());
        // Both sides are normalized, so LBL "007" matches a call to label 7.
        return found != null && found == label;
    }

    /// <summary>
    /// Trims the token, strips one pair of surrounding quotes and trims again, then canonicalizes
    /// integers. For example, " \"007\" " gives "7", "\"\"" gives null, and "ABC" stays "ABC".
    /// </summary>
    internal static string? NormalizeFileToken(string? token)
    {
        if (token == null)
            return null;
        var trimmed = token.Trim();
        if (trimmed.Length >= 2 && trimmed[0] == '"' && trimmed[trimmed.Length - 1] == '"')
            trimmed = trimmed.Substring(1, trimmed.Length - 2).Trim();
        if (trimmed.Length == 0)
            return null;
        // Parsing uses the current culture; text that is not an int, including numbers too large
        // for one, is returned unchanged.
        if (!int.TryParse(trimmed, out var number))
            return trimmed;
        return number.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Tags the last frame of the stack that will be installed on the inserted pieces with the kind
    /// of call being entered. An empty or missing stack is left alone.
    /// </summary>
    private static void UpdatePendingExit(JsonObject? callStackJo, string kind)
    {
        if (callStackJo?[StringTable.FramesKey()] is JsonArray frames && frames.Count > 0
            && frames[frames.Count - 1] is JsonObject top)
            top[StringTable.PendingExitKey()] = kind;
    }

    /// <summary>
    /// Overwrites any frame and call stack the piece already had. With a null stack, only the frame
    /// is set.
    /// </summary>
    private static void InstallCallStackJo(SyntaxPiece syntaxPiece, JsonObject callNode, JsonObject? callStackJo)
    {
        syntaxPiece.JsonObject[StringTable.CachedString855()] = (JsonObject)callNode.DeepClone();
        if (callStackJo != null)
            syntaxPiece.JsonObject[StringTable.CallStackKey()] = (JsonObject)callStackJo.DeepClone();
    }

    /// <summary>
    /// Replaces whatever frame record the calling piece held with one flagged by the
    /// CachedString832 key.
    /// </summary>
    private static void MarkSkippedFrame(JsonObject node, string kind, string name)
    {
        node[StringTable.CachedString855()] = new JsonObject
        {
            [FrameKindKey] = kind,
            [StringTable.ArgumentKey()] = name,
            [StringTable.CachedString832()] = true,
        };
    }

    /// <summary>
    /// Removes the consumed call entry and prunes any objects left empty. currentSoft must be
    /// non-null; Build only gets here after reading a call entry from it.
    /// </summary>
    private static void PopSubGrammarFrame(JsonObject? currentSoft, JsonObject node)
    {
        currentSoft!.Remove(StringTable.CallKey());
        SoftNcUtil.PruneEmptyEntries(node);
    }

    #endregion
}
