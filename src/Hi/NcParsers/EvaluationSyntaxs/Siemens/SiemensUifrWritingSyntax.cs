/*
 * Consumes "$P_UIFR[frame, axis, component] = value" entries from a block's assignment section and
 * stores each one in the first SiemensFrameTable in the dependency list. Each entry that is stored
 * is removed. An entry with a bad index, no numeric value or no table is warned about and left in
 * place. Other assignment keys are skipped untouched. Empty sections are pruned at the end.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using System.Xml.Linq;
using Hi.Common;
using Hi.Common.Collections;
using Hi.Common.XmlUtils;
using Hi.NcParsers.Dependencys;
using Hi.NcParsers.Dependencys.Siemens;
using Hi.NcParsers.ParsingSyntaxs.Siemens;
using Hi.NcParsers.Syntaxs;

namespace Hi.NcParsers.EvaluationSyntaxs.Siemens;

/// <summary>
/// Writes the settable frames "$P_UIFR[frame, axis, component] = value" of a block (the nested
/// <see cref="SiemensDefStatementSyntax.AssignKey"/> section) into the <see cref="SiemensFrameTable"/>,
/// which answers the work offsets and <see cref="SiemensUifrVariableLookup"/>.
/// </summary>
public class SiemensUifrWritingSyntax : ISituNcSyntax
{
    public const string UifrName = "$P_UIFR";

    public static void Reg(XFactory? factory = null)
    {
        factory ??= XFactory.Default;
        factory.Generators.TryAdd(XName, (src, baseDirectory, relFile, progress, args) => new SiemensUifrWritingSyntax());
    }
    public static string XName => "Siemens.UifrWritingSyntax";
    public SiemensUifrWritingSyntax() { }
    public SiemensUifrWritingSyntax(XElement? src) { }
    public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly) => new(XName);
    public string Name => XName;

    public void Build(LazyLinkedListNode<SyntaxPiece> syntaxPieceNode, List<INcDependency>? ncDependencyList, NcDiagnosticProgress? ncDiagnosticProgress)
    {
        var json = syntaxPieceNode.Value.JsonObject;
        if (SoftNcUtil.GetNestedObject(json)?[SiemensDefStatementSyntax.AssignKey] is not JsonObject assigns)
            return;
        // The table is looked up once. Without it, every $P_UIFR entry of the block ends in a
        // warning.
        var table = ncDependencyList?.OfType<SiemensFrameTable>().FirstOrDefault();
        // The entries are copied because stored entries are removed during the loop.
        foreach (var (key, value) in assigns.ToList())
        {
            if (!key.StartsWith(UifrName + "[") || !key.EndsWith(']'))
                continue;
            // The name, the '[' and the closing ']' are stripped, then the pieces are split and
            // trimmed: "$P_UIFR[ 1, X, c ]" gives "1", "X", "c".
            var parts = key[(UifrName.Length + 1)..^1].Split(',').Select(p => p.Trim()).ToArray();
            // The frame must be unsigned digits, and a null value fails the double test.
            if (parts.Length != 3 || !int.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out var frame)
                || value?.GetDouble() is not double v || table is null)
            {
                ncDiagnosticProgress?.UnsupportedWarningFmt(syntaxPieceNode.Value, LinearizationStatic.UnsupportedCase,
                    $"Siemens {key} = {value} not written (index, value or {nameof(SiemensFrameTable)} missing).");
                continue;
            }
            // Writing before removing means only stored entries leave the section.
            table.SetValue(frame, parts[1], parts[2], v);
            assigns.Remove(key);
        }
        SoftNcUtil.PruneEmptyEntries(json);
    }
}
