/*
 * Recognizes a straight-line block that starts with L and moves its axis values into the McXyz
 * path of a copied object, leaving the rest as the sentence.
 */
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Hi.Common;
using DrameLio.SoftParsers.Syntaxs;

namespace DrameLio.SoftParsers.SyntaxBased.HeidenhainSyntaxs;

public class HeidenhainLSyntax : INcSyntax
{
    private const string Keyword = "L";

    private List<string> tagList = new(NcSyntaxUtil.AxisTagList.ToArray());

    public List<string> TagList
    {
        get { return tagList; }
        set { tagList = value; }
    }

    public string Name => "HeidenhainLSyntax";

    public JsonObject ToArranged(JsonObject src)
    {
        string? text = src["Sentence"]?.GetValue<string>();
        if (text == null)
        {
            return src;
        }

        // The negative lookahead keeps words such as LBL from matching; "L X+10 Y5" matches the
        // leading L only.
        Match match = Regex.Match(text, @"^\s*L(?![A-Za-z])");
        if (!match.Success)
        {
            return src;
        }

        JsonObject dst = src.DeepClone() as JsonObject;
        text = text.Remove(match.Index, match.Length);
        NcSyntaxUtil.AddFloatTagValue(dst, new[] { "McXyz" }, ref text, TagList);
        SoftNcUtil.UpdateSentence(dst, text);
        return dst;
    }
}
