/*
 * Moves numeric R-parameter assignments out of a block's nested JSON into the shared
 * SiemensRParameterTable. Two sections are scanned: the assignment section and the first category
 * of the tag-assignment path. A key counts when ParameterNumber gives a number, and each stored
 * entry is removed so it is not applied again. The table is shared state read by later blocks, so
 * Build must run in block order.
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
using Hi.NcParsers.ParsingSyntaxs;
using Hi.NcParsers.ParsingSyntaxs.Siemens;
using Hi.NcParsers.Syntaxs;

namespace Hi.NcParsers.EvaluationSyntaxs.Siemens;

/// <summary>
/// Stores the evaluated R-parameter assignments of a block ("R1=..." in the nested
/// <see cref="SiemensDefStatementSyntax.AssignKey"/> section, or an R assignment of the tag-assignment
/// category) in the <see cref="SiemensRParameterTable"/>, where later blocks read them.
/// </summary>
public class SiemensRParameterReadingSyntax : ISituNcSyntax
{
    public static void Reg(XFactory? factory = null)
    {
        factory ??= XFactory.Default;
        factory.Generators.TryAdd(XName, (src, baseDirectory, relFile, progress, args) => new SiemensRParameterReadingSyntax());
    }
    public static string XName => "Siemens.RParameterReadingSyntax";
    public SiemensRParameterReadingSyntax() { }
    public SiemensRParameterReadingSyntax(XElement? src) { }
    public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly) => new(XName);
    public string Name => XName;

    public void Build(LazyLinkedListNode<SyntaxPiece> syntaxPieceNode, List<INcDependency>? ncDependencyList, NcDiagnosticProgress? ncDiagnosticProgress)
    {
        var json = syntaxPieceNode.Value.JsonObject;
        var nested = SoftNcUtil.GetNestedObject(json);
        if (nested is null)
            return;
        var table = ncDependencyList?.OfType<SiemensRParameterTable>().FirstOrDefault();
        var changed = false;
        // OfType drops sections that are missing or are not objects.
        foreach (var section in new[] { nested[SiemensDefStatementSyntax.AssignKey], nested[TagAssignmentSyntax.DefaultCategoryPath[0]] }.OfType<JsonObject>())
        {
            // A list snapshot allows entries to be removed during the loop.
            foreach (var (key, value) in section.ToList())
            {
                if (ParameterNumber(key) is not int id)
                    continue;
                // A non-numeric value warns and is left in place.
                if (value?.GetDouble() is not double v)
                {
                    ncDiagnosticProgress?.UnsupportedWarningFmt(syntaxPieceNode.Value, LinearizationStatic.UnsupportedCase, $"Siemens {key} = {value} is not a number.");
                    continue;
                }
                // Without a table, the first R assignment reports an error and ends the block.
                // That entry and the rest stay unremoved, and nothing is pruned.
                if (table is null)
                {
                    ncDiagnosticProgress?.ConfigurationErrorFmt(syntaxPieceNode.Value, LinearizationStatic.ConfigurationError, $"Siemens {key} not stored: no {nameof(SiemensRParameterTable)}.");
                    return;
                }
                table.SetVariable(id, v);
                section.Remove(key);
                changed = true;
            }
        }
        // Pruning runs only after a removal, so untouched blocks keep their structure.
        if (changed)
            SoftNcUtil.PruneEmptyEntries(json);
    }

    /// <summary>Number of an R parameter written "Rn" or with the preset's variable prefix; null for another key.</summary>
    internal static int? ParameterNumber(string key)
    {
        // Either prefix is stripped and the rest must be plain digits. For example, "R12" and "r3"
        // give 12 and 3, while "RX" or "R+1" give null. A null digits string also fails TryParse
        // and gives null.
        var digits = key.Length > 1 && (key[0] == 'R' || key[0] == 'r') ? key[1..]
            : SiemensDefStatementSyntax.IsPlaceholderR(key) ? key[StringTable.CachedText333().Length..] : null;
        return int.TryParse(digits, NumberStyles.None, CultureInfo.InvariantCulture, out var id) ? id : null;
    }
}
