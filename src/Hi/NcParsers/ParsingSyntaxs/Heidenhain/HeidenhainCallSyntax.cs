/*
 * Recognises one call form per line and records it as a CallWord object in the piece's JSON. The
 * forms are cycle call, cycle definition and program call, checked in that order. The first form
 * that matches is cut out of the unparsed text, the remainder is trimmed and written back, and
 * Build returns. A line holding two forms therefore keeps the later one in its unparsed text.
 * Cycle labels lose surrounding quotes through Unquote, while program labels are stored exactly as
 * matched.
 */
using Hi.Common;
using Hi.Common.Collections;
using Hi.Common.XmlUtils;
using Hi.NcParsers.Dependencys;
using Hi.NcParsers.Syntaxs;
using System.Collections.Generic;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace Hi.NcParsers.ParsingSyntaxs.Heidenhain;

public class HeidenhainCallSyntax : ISituNcSyntax
{
    /// <summary>
    /// Registers a generator under XName. TryAdd leaves an existing registration in place, and a
    /// null factory means XFactory.Default.
    /// </summary>
    public static void Reg(XFactory factory = null!)
    {
        if (factory == null)
        {
            factory = XFactory.Default;
        }
        factory.Generators.TryAdd(XName, (d, e, f, g, h) => new HeidenhainCallSyntax());
    }
    public static string XName => "HeidenhainCall";

    public HeidenhainCallSyntax()
    {
    }
    public HeidenhainCallSyntax(XElement src)
    {
    }

    public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
    {
        return new XElement(XName);
    }

    public string Name => XName;
    public void Build(LazyLinkedListNode<SyntaxPiece> syntaxPieceNode, List<INcDependency> ncDependencyList, NcDiagnosticProgress ncDiagnosticProgress)
    {
        JsonObject syntaxNode = syntaxPieceNode.Value.JsonObject;
        string? unparsedText = syntaxNode[AbstractSyntaxWord.Constants.UnparsedTextConstant]?.GetValue<string>();
        if (unparsedText == null)
        {
            return;
        }

        // CALL LBL n [REP m] (CYCL CALL itself is taken by HeidenhainCyclCallSyntax)
        Match vCycleMatch = Regex.Match(unparsedText, Constants.CycleCall,
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        if (vCycleMatch.Success)
        {
            JsonObject vCallObj = JsonUtil.CallJsonObjectByPath(
                SoftNcUtil.GetOrCreateNestedObject(syntaxNode), [nameof(CallWord)]);
            vCallObj[CallWord.Constants.ActionConstant] = CallWord.Constants.CycleCallAction;
            vCallObj[CallWord.Constants.TargetLabelConstant] = Unquote(vCycleMatch.Groups[1].Value);
            // The repeat count is optional. It is written, kept as text, only when group 2 took
            // part in the match.
            if (vCycleMatch.Groups[2].Success)
            {
                vCallObj[CallWord.Constants.RepeatCountConstant] = vCycleMatch.Groups[2].Value;
            }
            // Only the matched span is removed, so text on either side of it stays for later
            // syntaxes.
            unparsedText = unparsedText.Remove(vCycleMatch.Index, vCycleMatch.Length);
            SoftNcUtil.SetAndTrimUnparsedText(syntaxNode, unparsedText);
            return;
        }

        // CYCL DEF
        Match vCycleDefMatch = Regex.Match(unparsedText, Constants.CycleDefinition,
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        if (vCycleDefMatch.Success)
        {
            JsonObject vCallObj = JsonUtil.CallJsonObjectByPath(
                SoftNcUtil.GetOrCreateNestedObject(syntaxNode), [nameof(CallWord)]);
            vCallObj[CallWord.Constants.ActionConstant] = CallWord.Constants.CycleDefinitionAction;
            vCallObj[CallWord.Constants.TargetLabelConstant] = Unquote(vCycleDefMatch.Groups[1].Value);
            unparsedText = unparsedText.Remove(vCycleDefMatch.Index, vCycleDefMatch.Length);
            SoftNcUtil.SetAndTrimUnparsedText(syntaxNode, unparsedText);
            return;
        }

        // PGM CALL
        Match vPgmMatch = Regex.Match(unparsedText, Constants.PgmCall,
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        if (vPgmMatch.Success)
        {
            JsonObject vCallObj = JsonUtil.CallJsonObjectByPath(
                SoftNcUtil.GetOrCreateNestedObject(syntaxNode), [nameof(CallWord)]);
            // Program calls get the same action value as cycle calls; only the label handling and
            // the repeat rule differ.
            vCallObj[CallWord.Constants.ActionConstant] = CallWord.Constants.CycleCallAction;
            vCallObj[CallWord.Constants.TargetLabelConstant] = vPgmMatch.Groups[1].Value;
            int vRepeatValue;
            // Text that does not parse as an int, including an empty group, is stored as is, and a
            // parsed count of 0 or less is left out. For example, "3" is stored, while "0" and
            // "-2" are not.
            if (!int.TryParse(vPgmMatch.Groups[2].Value, out vRepeatValue) || vRepeatValue > 0)
            {
                vCallObj[CallWord.Constants.RepeatCountConstant] = vPgmMatch.Groups[2].Value;
            }
            unparsedText = unparsedText.Remove(vPgmMatch.Index, vPgmMatch.Length);
            SoftNcUtil.SetAndTrimUnparsedText(syntaxNode, unparsedText);
        }
    }

    /// <summary>
    /// Strips one pair of surrounding double quotes, so "\"ABC\"" gives ABC. Null, text shorter
    /// than two characters, and text not both starting and ending with a quote come back unchanged.
    /// Inner quotes are kept.
    /// </summary>
    internal static string Unquote(string text)
    {
        if (text == null || text.Length < 2 || text[0] != '"' || text[text.Length - 1] != '"')
        {
            return text;
        }
        return text.Substring(1, text.Length - 2);
    }
}
