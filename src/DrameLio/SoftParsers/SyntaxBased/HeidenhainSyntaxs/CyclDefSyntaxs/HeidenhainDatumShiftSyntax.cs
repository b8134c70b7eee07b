/*
 * Arranges a datum-shift cycle definition, acting only when FunctionCode is 7. It reads text the
 * same way as the datum-setting syntax, from Sentence or from AliasContent minus a DATUM SHIFT
 * prefix. It then either records a table reference number as ShiftRefNo or collects tagged float
 * values under the DATUM SHIFT path.
 */
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Hi.Common;
using DrameLio.SoftParsers.Syntaxs;

namespace DrameLio.SoftParsers.SyntaxBased.HeidenhainSyntaxs.CyclDefSyntaxs;

public class HeidenhainDatumShiftSyntax : INcSyntax
{
    private const string Keyword = "DATUM SHIFT";

    private List<string> tagList = new(NcSyntaxUtil.FloatTagList);

    public List<string> TagList
    {
        get { return tagList; }
        set { tagList = value; }
    }

    public string Name => "HeidenhainDatumShift";

    public JsonObject ToArranged(JsonObject src)
    {
        if (src["FunctionCode"]?.AsValue().GetValue<int>() != 7)
        {
            return src;
        }

        string? text = src["Sentence"]?.GetValue<string>();
        bool fromAlias = text == null;
        if (fromAlias)
        {
            string alias = src["AliasContent"]?.GetValue<string>() ?? string.Empty;
            if (alias.StartsWith("DATUM SHIFT", StringComparison.OrdinalIgnoreCase))
            {
                text = alias.Substring("DATUM SHIFT".Length).Trim();
            }
            else
            {
                text = alias;
            }
        }

        JsonObject dst = src.DeepClone() as JsonObject;
        Match match = Regex.Match(text, SoftNcUtil.RegexFlagPrefix + @"DATUM\s*#?\s*(\d+)");
        if (match.Success)
        {
            // Example: "DATUM #12" stores the integer 12. In this branch the sentence is not
            // rewritten, so the matched text stays in it.
            dst["ShiftRefNo"] = int.Parse(match.Groups[1].Value);
        }
        else
        {
            NcSyntaxUtil.AddFloatTagValue(dst, new[] { "DATUM SHIFT" }, ref text, TagList);
            SoftNcUtil.UpdateSentence(dst, text);
        }

        if (fromAlias)
        {
            dst["AliasContent"] = "DATUM SHIFT";
        }

        return dst;
    }
}
