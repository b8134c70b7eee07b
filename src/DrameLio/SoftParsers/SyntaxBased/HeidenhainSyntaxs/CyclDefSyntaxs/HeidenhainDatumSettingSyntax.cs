/*
 * Arranges a datum-setting cycle definition, acting only when FunctionCode is 247. Text comes from
 * Sentence or, when that is absent, from AliasContent with a leading DATUM SETTING stripped. A
 * leading Q247=n assignment is stored as Q247; otherwise tagged float values go under the DATUM
 * SETTING path. The remaining text is written back through UpdateSentence.
 */
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Hi.Common;
using DrameLio.SoftParsers.Syntaxs;

namespace DrameLio.SoftParsers.SyntaxBased.HeidenhainSyntaxs.CyclDefSyntaxs;

public class HeidenhainDatumSettingSyntax : INcSyntax
{
    private const string Keyword = "DATUM SETTING";

    private List<string> tagList;

    public List<string> TagList
    {
        get { return tagList; }
        set { tagList = value; }
    }

    public HeidenhainDatumSettingSyntax()
    {
        // A copy of the shared float tag list, so changing TagList here leaves
        // NcSyntaxUtil.FloatTagList as it is.
        TagList = new(NcSyntaxUtil.FloatTagList);
    }

    public string Name => "HeidenhainDatumSetting";

    public JsonObject ToArranged(JsonObject src)
    {
        if (src["FunctionCode"]?.AsValue().GetValue<int>() != 247)
        {
            return src;
        }

        string? text = src["Sentence"]?.GetValue<string>();
        bool fromAlias = text == null;
        if (fromAlias)
        {
            string alias = src["AliasContent"]?.GetValue<string>() ?? string.Empty;
            if (alias.StartsWith("DATUM SETTING", StringComparison.OrdinalIgnoreCase))
            {
                text = alias.Substring("DATUM SETTING".Length).Trim();
            }
            else
            {
                text = alias;
            }
        }

        JsonObject dst = src.DeepClone() as JsonObject;
        // Example: "Q247=3 /" stores "3" as a string and removes the whole match, slash included.
        Match match = Regex.Match(text, @"^\s*Q247\s*=\s*(\d+)/?\s*");
        if (match.Success)
        {
            dst["Q247"] = match.Groups[1].Value.Trim();
            text = text.Replace(match.Value, string.Empty).RemoveWhiteSpaceLines();
        }
        else
        {
            NcSyntaxUtil.AddFloatTagValue(dst, new[] { "DATUM SETTING" }, ref text, TagList);
        }

        if (fromAlias)
        {
            // Alias input has its AliasContent reduced to the bare keyword, since the parameters
            // now live in dst.
            dst["AliasContent"] = "DATUM SETTING";
        }

        SoftNcUtil.UpdateSentence(dst, text);
        return dst;
    }
}
