/*
 * Parses a TOOL line into a ToolCall object on a copy: an optional DEF, CALL or PRE keyword, then
 * Tool, UL and DL assignments, then a tool radius change. Each piece found is cut out of the text,
 * and whatever is left becomes the sentence. Values are stored as the matched strings, not as
 * numbers.
 */
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Hi.Common;

namespace DrameLio.SoftParsers.SyntaxBased.HeidenhainSyntaxs;

public class HeidenhainToolCallSyntax : INcSyntax
{
    private const string Keyword = "TOOL CALL";

    public string Name => "HeidenhainToolCall";

    public JsonObject ToArranged(JsonObject src)
    {
        string? text = src["Sentence"]?.GetValue<string>();
        if (text == null)
        {
            return src;
        }

        if (!SoftNcUtil.GrabFlag(ref text, "TOOL"))
        {
            return src;
        }

        JsonObject dst = src.DeepClone() as JsonObject;
        JsonObject toolCall = dst.CallJsonObjectByPath(new[] { "ToolCall" });
        if (SoftNcUtil.GrabFlag(ref text, "DEF"))
        {
            toolCall["FunctionType"] = "DEF";
        }
        else if (SoftNcUtil.GrabFlag(ref text, "CALL"))
        {
            toolCall["FunctionType"] = "CALL";
        }
        else if (SoftNcUtil.GrabFlag(ref text, "PRE"))
        {
            toolCall["FunctionType"] = "PRE";
        }

        // The tagged assignments are removed before the radius change is read, so their numbers
        // cannot be taken as a bare leading number.
        SetFloat(ref text, "Tool", toolCall);
        SetFloat(ref text, "UL", toolCall);
        SetFloat(ref text, "DL", toolCall);
        SetFloat(ref text, toolCall);
        SoftNcUtil.UpdateSentence(dst, text);
        return dst;
    }

    private static void SetFloat(ref string text, string tag, JsonObject toolCall)
    {
        // Example: "DL=0.2 /" sets DL to "0.2"; the trailing slash and spaces are removed with the
        // match.
        Match match = Regex.Match(text, SoftNcUtil.RegexFlagPrefix + tag + @"\s*\=\s*([-+]?\d*\.?\d+)/?\s*", RegexOptions.IgnoreCase);
        if (!match.Success)
        {
            return;
        }

        text = text.Replace(match.Value, string.Empty);
        toolCall[tag] = match.Groups[1].Value;
    }

    private static void SetFloat(ref string text, JsonObject toolCall)
    {
        Match match = Regex.Match(text, @"^\s*(?:R|响应)\s*\+([-+]?\d*\.?\d+)\s*");
        if (match.Success)
        {
            toolCall["ToolRadiusChange"] = match.Groups[1].Value;
            text = text.Remove(match.Index, match.Length);
            return;
        }

        // Without the prefixed form, a bare leading number such as "0.5" is taken as the radius
        // change.
        match = Regex.Match(text, @"^\s*([-+]?\d*\.?\d+)\s*");
        if (match.Success)
        {
            toolCall["ToolRadiusChange"] = match.Groups[1].Value;
            text = text.Remove(match.Index, match.Length);
        }
    }
}
