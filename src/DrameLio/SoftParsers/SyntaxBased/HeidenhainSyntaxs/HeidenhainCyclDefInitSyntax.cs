/*
 * Takes a cycle-definition header off the start of the unmanaged text. It parses the cycle number,
 * takes the rest of that line as the cycle name under the Heidenhain node, and keeps the remaining
 * lines as unmanaged text.
 */
using DrameLio.SoftParsers.Syntaxs;
using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace DrameLio.SoftParsers.SyntaxBased.HeidenhainSyntaxs;

public class HeidenhainCyclDefInitSyntax : INcSyntax
{
    const string CyclDefMark = "CYCL DEF";
    public string Name => My.Resources.AttrHeidenhainCyclDefInit;

    public JsonObject ToArranged(JsonObject src)
    {
        var text = src[My.Resources.AttrUnManagedText]?.GetValue<string>();
        // Without text or a match the input object itself is returned, not a copy; only the
        // success path clones.
        if (text is null) return src;
        var match = Regex.Match(text, SoftNcUtil.HeadWhiteSpace() + Regex.Escape(CyclDefMark) + My.Resources.HeidenhainRegexCyclDefSetNumber,
            RegexOptions.IgnoreCase);

        if (!match.Success) return src;
        var matched = match.Value;

        // Removes the matched header plus the tail pattern, leaving the rest of that first line to
        // be read as the name.
        text = Regex.Replace(text, SoftNcUtil.HeadWhiteSpace() + Regex.Escape(matched) + My.Resources.HeidenhainRegexCyclDefTail,
                                        My.Resources.SkippedIndexNoSymbol,
                                        RegexOptions.IgnoreCase);

        var json = (src.DeepClone() as JsonObject)!;
        // The mark is removed in any case, as the match ignored case; int.Parse
        // throws when what remains is not an integer.
        var num = matched.Replace(CyclDefMark, My.Resources.SkippedIndexNoSymbol, StringComparison.OrdinalIgnoreCase);
        // Requires src to already hold a Heidenhain object, since the second indexer runs on its
        // result.
        json[My.Resources.AttrHeidenhain][My.Resources.AttrHeidenhainCyclDef] = int.Parse(num);

        // Only Environment.NewLine splits lines, so text with other line breaks stays one line and
        // becomes the whole name.
        List<string> lines = [.. text.Split(Environment.NewLine)];

        json[My.Resources.AttrHeidenhain][My.Resources.AttrHeidenhainCyclName] = lines[0].Trim();
        lines.RemoveAt(0);

        text = string.Join(Environment.NewLine, lines);
        json[My.Resources.AttrUnManagedText] = text;

        return json;
    }
}
