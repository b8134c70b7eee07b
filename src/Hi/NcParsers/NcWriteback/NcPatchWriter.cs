using System.Globalization;
using System.Text.Json.Nodes;
using App.Localization;
using Hi.NcParsers.Dependencys;
using Hi.NcParsers.Syntaxs;

namespace Hi.NcParsers.NcWriteback;

/// <summary>
/// Patches the original block text of a played sentence with the values the optimiser wrote into
/// the <see cref="PatchSectionKey"/> section of its JSON; the other words stay untouched.
/// </summary>
public class NcPatchWriter
{
    /// <summary>JSON section that carries the patch of a sentence.</summary>
    public const string PatchSectionKey = nameof(PatchSectionKey);
    /// <summary>Destination feedrate in mm/min within the patch section.</summary>
    public const string FeedrateKey = nameof(FeedrateKey);
    /// <summary>True within the patch section when the sentence was played more than once (GOTO, loop).</summary>
    public const string RereadKey = nameof(RereadKey);

    public string TargetBrand { get; set; } = CncBrandDependency.Fanuc;
    public string VarPrefix { get; set; } = "#";
    public string CoordinateFormat { get; set; } = NcOutputDecimalDigits.HardNcLegacy.CoordinateFormat;
    public string RotaryFormat { get; set; } = NcOutputDecimalDigits.HardNcLegacy.RotaryFormat;
    public string FeedrateFormat { get; set; } = NcOutputDecimalDigits.HardNcLegacy.FeedrateFormat;
    public string ArcRadiusTag { get; set; } = StringTable.CachedText333();
    /// <summary>Comment spans (start, length) of a block; by default parenthesised text and text after ';'.</summary>
    public Func<string?, IReadOnlyList<(int, int)>?>? CommentSpanProvider { get; set; } = GetCommentSpans;
    public IReadOnlyList<string>? KeywordValues { get; set; }
    public IReadOnlyList<string>? PreFeedWordPatterns { get; set; }
    public NcWordSpelling? WordSpelling { get; set; }

    /// <summary>Spans of "( ... )" and of "; ..." up to the end of the block.</summary>
    public static IReadOnlyList<(int, int)>? GetCommentSpans(string? text)
    {
        if (string.IsNullOrEmpty(text))
            return null;
        var spans = new List<(int, int)>();
        for (int i = 0; i < text.Length; i++)
        {
            if (text[i] == ';')
            {
                spans.Add((i, text.Length - i));
                break;
            }
            if (text[i] != '(')
                continue;
            int end = text.IndexOf(')', i);
            end = end < 0 ? text.Length : end + 1;
            spans.Add((i, end - i));
            i = end - 1;
        }
        return spans;
    }

    /// <summary>
    /// Returns the block text of the piece with its patch applied. Sentences played more than once are
    /// collected in <paramref name="processedEmittedGotoLines"/> (line indices).
    /// </summary>
    public string ProcessSyntaxPiece(SyntaxPiece piece, NcDiagnosticProgress conversionProgress, ref HashSet<int>? processedEmittedGotoLines)
    {
        string text = piece.Sentence?.BlockText ?? "";
        if (piece.JsonObject?[PatchSectionKey] is not JsonObject patch)
            return text;
        if (patch[RereadKey]?.GetValue<bool>() == true && piece.Sentence?.CharIndexSegment is { } segment)
            (processedEmittedGotoLines ??= new()).Add(segment.Begin.LineIndex);
        if (patch[FeedrateKey] is JsonValue feedValue && feedValue.TryGetValue(out double feedrate_mmdmin))
        {
            ReportSetTagResult(NcPatchUtil.SetTagNumber(ref text, StringTable.CachedText321(), feedrate_mmdmin, FeedrateFormat, VarPrefix,
                CommentSpanProvider?.Invoke(text), KeywordValues, true, false, PreFeedWordPatterns, WordSpelling),
                StringTable.CachedText321(), piece, conversionProgress);
        }
        return text;
    }

    /// <summary>Warns that the listed lines, played more than once, carry one feedrate for all their passes.</summary>
    public void WarnProcessedEmittedGotoLines(HashSet<int>? processedEmittedGotoLines, NcDiagnosticProgress conversionProgress)
    {
        if (processedEmittedGotoLines == null || processedEmittedGotoLines.Count == 0)
            return;
        conversionProgress?.UnsupportedWarningFmt("PATCH-REREAD-LINES",
            $"Lines played more than once carry the lowest feedrate of their passes: {string.Join(", ", processedEmittedGotoLines.Order().Select(i => (i + 1).ToString(CultureInfo.InvariantCulture)))}.");
    }

    /// <summary>Appends the note as a comment of the target dialect.</summary>
    public string AppendEmbeddedNote(string blockText, string note)
    {
        string comment = TargetBrand == CncBrandDependency.Siemens ? ";" + note : "(" + note.Replace('(', '[').Replace(')', ']') + ")";
        return string.IsNullOrWhiteSpace(blockText) ? comment : blockText.TrimEnd() + " " + comment;
    }

    /// <summary>Reports a word that could not be patched.</summary>
    public static void ReportSetTagResult(NcPatchTagResult result, string tag, SyntaxPiece piece, NcDiagnosticProgress conversionProgress)
    {
        if (conversionProgress == null || result is not (NcPatchTagResult.RefusedVariableValue or NcPatchTagResult.RefusedKeywordValue or NcPatchTagResult.RefusedProtectedText))
            return;
        conversionProgress.UnsupportedWarningFmt(piece, "PATCH-" + result, $"The {tag} word is left as written ({result}).");
    }
}
