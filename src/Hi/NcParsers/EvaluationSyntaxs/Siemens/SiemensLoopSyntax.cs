/*
 * Linearizes structured Siemens loops by segmenting the source file again and putting the new
 * blocks in place of the rest of the first layer. Build first inherits the open-loop stack from
 * the previous block of the same file. It then moves the parsed loop section to the top level and
 * evaluates any condition. Finally it pushes a start record, skips past the matching end, or, on a
 * closing keyword, decides whether to jump back. JumpBack and SkipPastEnd both get the segmenter,
 * first layer, resolved path and a fresh file index from TryGetSource. A FOR counter is written as
 * an assignment so the variable-reading syntaxes store it, and CurrentValue reads it back at
 * ENDFOR.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using System.Xml.Linq;
using App.Localization;
using Hi.Common;
using Hi.Common.Collections;
using Hi.Common.XmlUtils;
using Hi.NcParsers.Dependencys;
using Hi.NcParsers.Dependencys.Siemens;
using Hi.NcParsers.Dependencys.SystemWired;
using Hi.NcParsers.EvaluationSyntaxs.Evaluation;
using Hi.NcParsers.EvaluationSyntaxs.Fanuc;
using Hi.NcParsers.Keywords.Siemens;
using Hi.NcParsers.ParsingSyntaxs;
using Hi.NcParsers.ParsingSyntaxs.Siemens;
using Hi.NcParsers.Syntaxs;

namespace Hi.NcParsers.EvaluationSyntaxs.Siemens;

/// <summary>
/// Linearizes the loops of <see cref="SiemensLoopParsingSyntax"/> in the same file. A loop start
/// (LOOP, WHILE, FOR, REPEAT) is pushed on the carried <see cref="LoopStackKey"/> with its line;
/// ENDLOOP, a true UNTIL condition's opposite, ENDFOR below its end value and ENDWHILE re-segment the file
/// from the start line and put it in place of the first layer. A false WHILE or an empty FOR skips
/// past its matching end. <see cref="SiemensLoopIterationDependency"/> caps the passes of each loop.
/// </summary>
public class SiemensLoopSyntax : ISituNcSyntax
{
    /// <summary>Top-level stack of the open loops (Operation, Line, Variable, End), carried block to block.</summary>
    public const string LoopStackKey = "SiemensLoopStack";
    /// <summary>
    /// Key, inside each stack record, for the 0-based line index of the loop start; JumpBack
    /// rewinds to it and diagnostics print it plus one.
    /// </summary>
    const string Line = nameof(Line);

    /// <summary>
    /// TryAdd keeps any generator already registered under the same name.
    /// </summary>
    public static void Reg(XFactory? factory = null)
    {
        factory ??= XFactory.Default;
        factory.Generators.TryAdd(XName, (src, baseDirectory, relFile, progress, args) => new SiemensLoopSyntax());
    }
    public static string XName => "Siemens.LoopSyntax";
    public SiemensLoopSyntax() { }
    /// <summary>
    /// The XML source carries no settings, so the element is ignored, and MakeXmlSource writes back
    /// only the bare element.
    /// </summary>
    public SiemensLoopSyntax(XElement? src) { }
    public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly) => new(XName);
    public string Name => XName;

    public void Build(LazyLinkedListNode<SyntaxPiece> syntaxPieceNode, List<INcDependency>? ncDependencyList, NcDiagnosticProgress? ncDiagnosticProgress)
    {
        var json = syntaxPieceNode.Value.JsonObject;
        var piece = syntaxPieceNode.Value;
        // The stack is inherited only when this block has none, the previous stack is non-empty
        // and both blocks share a file path. A block in a called sub-program file therefore does
        // not see loops opened in the caller. The deep clone keeps pushes and pops here from
        // changing the previous block's record.
        if (json[LoopStackKey] is null && syntaxPieceNode.Previous?.Value.JsonObject[LoopStackKey] is JsonArray carried && carried.Count > 0
            && piece.Sentence?.FilePath == syntaxPieceNode.Previous.Value.Sentence?.FilePath)
            json[LoopStackKey] = carried.DeepClone();
        var nested = SoftNcUtil.GetNestedObject(json);
        // A block without a loop section stops here, after carrying the stack.
        if (nested?[SiemensLoopParsingSyntax.LoopKey] is not JsonObject section)
            return;
        // The section leaves the nested object, and nested containers it leaves empty are pruned.
        // It is then kept at the top level as a record of the keyword on this block.
        nested.Remove(SiemensLoopParsingSyntax.LoopKey);
        SoftNcUtil.PruneEmptyEntries(json);
        json[SiemensLoopParsingSyntax.LoopKey] = section;
        var op = section[DynamicXml.Operation]?.GetValue<string>();
        // When the sentence has no position, -1 is stored as the start line.
        var line = piece.Sentence?.CharIndexSegment?.Begin?.LineIndex ?? -1;
        // The array is attached to the block even when new, so pushes below land in the block
        // JSON; it is removed again at the end if it stays empty.
        var stack = json[LoopStackKey] as JsonArray ?? [];
        json[LoopStackKey] = stack;
        // An undecidable condition ends the block with no push, skip or jump. A section without a
        // condition gives null with undecided false and goes on.
        var condition = ReadCondition(section[DynamicXml.Condition], piece, op, ncDiagnosticProgress, out var undecided);
        if (undecided)
            return;

        // LOOP and REPEAT always push; their test is made at ENDLOOP or UNTIL.
        if (op == SiemensKeywords.Loop || op == SiemensKeywords.Repeat)
            stack.Add(new JsonObject { [DynamicXml.Operation] = op, [Line] = line });
        else if (op == SiemensKeywords.While)
        {
            // Only a true condition pushes; false or null scans forward to the matching ENDWHILE.
            if (condition == true)
                stack.Add(new JsonObject { [DynamicXml.Operation] = op, [Line] = line });
            else
                SkipPastEnd(syntaxPieceNode, line, SiemensKeywords.Endwhile, ncDependencyList, ncDiagnosticProgress);
        }
        else if (op == SiemensKeywords.For)
        {
            // Only the first entry of the variable array is used; a missing one gives an empty
            // name.
            var variable = section[SiemensLoopParsingSyntax.Variable]?[0]?.GetValue<string>() ?? "";
            var start = section[SiemensLoopParsingSyntax.Start]?.GetDouble();
            var end = section[SiemensLoopParsingSyntax.End]?.GetDouble();
            // Non-numeric bounds push nothing, so a later ENDFOR meets whatever loop is on top, or
            // none.
            if (start is null || end is null)
            {
                ncDiagnosticProgress?.UnsupportedWarningFmt(piece, LinearizationStatic.UnsupportedCase, $"Siemens FOR not linearized: start or end of {variable} is not a number.", null);
                return;
            }
            // The counter gets the start value even when the loop is skipped. For example, FOR I=1
            // TO 3 writes I=1 and pushes a record with End 3 and Start 1.
            Assign(json, variable, start.Value);
            // For example, FOR I=5 TO 1 pushes nothing and jumps past its matching ENDFOR.
            if (start <= end)
                stack.Add(new JsonObject { [DynamicXml.Operation] = op, [Line] = line, [SiemensLoopParsingSyntax.Variable] = variable, [SiemensLoopParsingSyntax.End] = end, [SiemensLoopParsingSyntax.Start] = start });
            else
                SkipPastEnd(syntaxPieceNode, line, SiemensKeywords.Endfor, ncDependencyList, ncDiagnosticProgress);
        }
        else if (stack.Count > 0 && stack[^1] is JsonObject top)
        {
            var startOp = top[DynamicXml.Operation]?.GetValue<string>();
            var startLine = top[Line]!.GetValue<int>();
            bool again;
            // Only WHILE re-runs its start block, so its condition is tested again on each pass;
            // the other loops restart on the block after the start.
            bool includeStart = false;
            // An end keyword is accepted only when the open loop on top of the stack is of the
            // matching kind.
            if (op == SiemensKeywords.Endloop && startOp == SiemensKeywords.Loop)
                again = true;
            else if (op == SiemensKeywords.Until && startOp == SiemensKeywords.Repeat)
                again = condition == false;
            else if (op == SiemensKeywords.Endwhile && startOp == SiemensKeywords.While)
                (again, includeStart) = (true, true);
            else if (op == SiemensKeywords.Endfor && startOp == SiemensKeywords.For)
            {
                var variable = top[SiemensLoopParsingSyntax.Variable]!.GetValue<string>();
                var next = (CurrentValue(syntaxPieceNode, variable, ncDependencyList) ?? top[SiemensLoopParsingSyntax.Start]!.GetValue<double>()) + 1;
                again = next <= top[SiemensLoopParsingSyntax.End]!.GetValue<double>();
                if (again)
                    Assign(json, variable, next);
            }
            else
            {
                // On a mismatch the stack is left unchanged; the start line is shown 1-based.
                ncDiagnosticProgress?.ValidationWarningFmt(piece, LinearizationStatic.UnsupportedCase, $"Siemens {op} does not close the open {startOp} of line {startLine + 1}.", null);
                return;
            }
            // LOOP, REPEAT and FOR keep their record while repeating, because their start block is
            // skipped on the rewind and cannot push again. They are popped only on exit.
            if (!again || includeStart)
                stack.RemoveAt(stack.Count - 1);
            if (again)
                JumpBack(syntaxPieceNode, startLine, includeStart, ncDependencyList, ncDiagnosticProgress);
        }
        else
            ncDiagnosticProgress?.ValidationWarningFmt(piece, LinearizationStatic.UnsupportedCase, $"Siemens {op} without an open loop.", null);
        // An empty stack is dropped so that there is nothing for the next block to carry.
        if (stack.Count == 0)
            json.Remove(LoopStackKey);
    }

    /// <summary>
    /// Returns null with undecided false when there is no condition node. The Fanuc reader gets a
    /// deep clone of the stored node. A null outcome marks the block undecided and warns with the
    /// reader's text.
    /// </summary>
    static bool? ReadCondition(JsonNode? node, SyntaxPiece piece, string? op, NcDiagnosticProgress? diag, out bool undecided)
    {
        undecided = false;
        if (node is null)
            return null;
        var (text, outcome) = FanucConditionReader.ReadCondition(node.DeepClone());
        if (outcome is null)
        {
            undecided = true;
            diag?.UnsupportedWarningFmt(piece, LinearizationStatic.UnsupportedCase, $"Siemens {op} not linearized: condition {text} cannot be decided.", null);
        }
        return outcome;
    }

    /// <summary>Writes the loop variable as an assignment that the reading syntaxes store.</summary>
    static void Assign(JsonObject json, string variable, double value)
    {
        // The nested object and the assignment section are created when missing; an earlier value
        // of the same variable on this block is overwritten.
        var nested = SoftNcUtil.GetOrCreateNestedObject(json);
        if (nested[SiemensDefStatementSyntax.AssignKey] is not JsonObject assigns)
            nested[SiemensDefStatementSyntax.AssignKey] = assigns = new JsonObject();
        assigns[variable] = value;
    }

    /// <summary>
    /// Lookup order is this block's own assignment, then the R-parameter table for R names, then
    /// the previous block's user-variable section.
    /// </summary>
    static double? CurrentValue(LazyLinkedListNode<SyntaxPiece> node, string variable, List<INcDependency>? deps)
    {
        if (SoftNcUtil.GetNestedObject(node.Value.JsonObject)?[SiemensDefStatementSyntax.AssignKey]?[variable]?.GetDouble() is double own)
            return own;
        // A name that parses as an R parameter returns the table's answer, even null, and never
        // reaches the user-variable section.
        if (variable.Length > 1 && (variable[0] == 'R' || SiemensDefStatementSyntax.IsPlaceholderR(variable)))
        {
            // NumberStyles.None accepts digits only, so "R12" gives 12 while "R-1" or "R1A" fall
            // through to the user-variable lookup.
            var digits = variable[0] == 'R' ? variable[1..] : variable[StringTable.CachedText333().Length..];
            if (int.TryParse(digits, NumberStyles.None, CultureInfo.InvariantCulture, out var id))
                return deps?.OfType<SiemensRParameterTable>().FirstOrDefault()?.GetVariable(id);
        }
        return node.Previous?.Value.JsonObject[SiemensNamedVariableReadingSyntax.NamedVariablesKey]?[variable]?.GetDouble();
    }

    /// <summary>
    /// Fresh probes for each scan build the head index, label and loop section on every scanned
    /// piece, so the SkipPastEnd predicate can read the loop keyword.
    /// </summary>
    static List<ISituNcSyntax> ProbeSyntaxes() =>
        [new HeadIndexSyntax(StringTable.CachedText341()), new SiemensLabelSyntax(), new SiemensLoopParsingSyntax()];

    /// <summary>
    /// All four dependencies and a readable source path are required. The file index is allocated
    /// only on success, so a failed lookup does not use one up.
    /// </summary>
    static bool TryGetSource(LazyLinkedListNode<SyntaxPiece> node, List<INcDependency>? deps, NcDiagnosticProgress? diag,
        out Segmenters.ISegmenter segmenter, out LazyLinkedList<SyntaxPiece> layer0, out string? absPath, out int fileIndex)
    {
        var piece = node.Value;
        segmenter = deps?.OfType<SegmenterDependency>().FirstOrDefault()?.Segmenter!;
        var layers = deps?.OfType<SyntaxPieceLayerDependency>().FirstOrDefault()?.Layers;
        layer0 = layers?.FirstOrDefault()!;
        var counter = deps?.OfType<FileIndexCounterDependency>().FirstOrDefault();
        var baseDir = deps?.OfType<ProjectFolderDependency>().FirstOrDefault()?.BaseDirectory;
        absPath = null;
        fileIndex = 0;
        if (segmenter is null || layer0 is null || counter is null
            || !LabelScanUtil.TryResolveSourcePath(deps, piece.Sentence?.FilePath, baseDir, piece, diag, out absPath))
        {
            diag?.ConfigurationErrorFmt(piece, LinearizationStatic.ConfigurationError,
                $"Siemens loop not linearized: no segmenter, layer or file-index dependency, or the file {piece.Sentence?.FilePath} cannot be read.", null);
            return false;
        }
        fileIndex = counter.Allocate();
        return true;
    }

    static void JumpBack(LazyLinkedListNode<SyntaxPiece> node, int startLine, bool includeStart, List<INcDependency>? deps, NcDiagnosticProgress? diag)
    {
        var piece = node.Value;
        var filePath = piece.Sentence?.FilePath ?? "";
        // The iteration count is kept per file path and start line, so the same loop entered again
        // later goes on counting. Without a SiemensLoopIterationDependency there is no cap.
        var cap = deps?.OfType<SiemensLoopIterationDependency>().FirstOrDefault();
        if (cap is not null)
        {
            var key = (filePath, startLine.ToString(CultureInfo.InvariantCulture));
            cap.CountByLoop[key] = cap.CountByLoop.GetValueOrDefault(key) + 1;
            // Past the cap no jump is made, so execution goes on after the end block.
            if (cap.CountByLoop[key] > cap.MaxIterationsPerLoop)
            {
                diag?.UnsupportedWarningFmt(piece, LinearizationStatic.UnsupportedCase,
                    $"Siemens loop of line {startLine + 1} in {filePath} repeated more than {cap.MaxIterationsPerLoop} times; {nameof(SiemensLoopIterationDependency)}.{nameof(SiemensLoopIterationDependency.MaxIterationsPerLoop)} sets the cap.", null);
                return;
            }
        }
        if (!TryGetSource(node, deps, diag, out var segmenter, out var layer0, out var absPath, out var fileIndex))
            return;
        // Sentence indices continue after the last piece already in the first layer.
        var pieces = LabelScanUtil.SegmentAndRewindToLine(segmenter, deps, absPath, filePath, fileIndex, layer0.Last!.Value.SentenceIndex + 1, startLine, diag);
        if (pieces is null)
            return;
        // Dropping the start block keeps LOOP, REPEAT and FOR from pushing again, and keeps FOR
        // from resetting its counter to the start value.
        layer0.ReplaceSource(includeStart ? pieces : pieces.Skip(1).ToList());
    }

    static void SkipPastEnd(LazyLinkedListNode<SyntaxPiece> node, int startLine, string endOp, List<INcDependency>? deps, NcDiagnosticProgress? diag)
    {
        if (!TryGetSource(node, deps, diag, out var segmenter, out var layer0, out var absPath, out var fileIndex))
            return;
        var starts = new[] { SiemensKeywords.Loop, SiemensKeywords.While, SiemensKeywords.For, SiemensKeywords.Repeat };
        // The depth, captured by the predicate, lets nested loops pass. Each start keyword raises
        // it, and any other loop keyword at depth above zero lowers it. The first end at depth
        // zero that equals endOp matches. For example, in a false WHILE … FOR … ENDFOR … ENDWHILE,
        // the FOR raises the depth to 1, ENDFOR lowers it to 0, and ENDWHILE matches.
        var depth = 0;
        var pieces = LabelScanUtil.SegmentAndSkipUntilLabel(segmenter, deps, absPath, node.Value.Sentence?.FilePath ?? "", fileIndex,
            layer0.Last!.Value.SentenceIndex + 1, ProbeSyntaxes(), jo =>
            {
                var op = SoftNcUtil.GetNestedObject(jo)?[SiemensLoopParsingSyntax.LoopKey]?[DynamicXml.Operation]?.GetValue<string>();
                if (op is null) return false;
                if (Array.IndexOf(starts, op) >= 0) { depth++; return false; }
                if (depth > 0) { depth--; return false; }
                return op == endOp;
            }, startLine, LabelScanDirection.ForwardFromAnchor, diag);
        if (pieces is null)
        {
            diag?.UnsupportedErrorFmt(node.Value, LinearizationStatic.UnsupportedCase, $"Siemens loop of line {startLine + 1}: no matching {endOp}.", null);
            return;
        }
        // The first returned piece is the matched end block; dropping it resumes execution after
        // it.
        layer0.ReplaceSource(pieces.Skip(1).ToList());
    }
}
