/*
 * Tests a block's BlockNumber text against a regex built from the configured flags; the input
 * object comes back as-is when the number is absent or doesn't match, and as a deep copy when it
 * matches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using DrameLio.SoftParsers.Syntaxs;

namespace DrameLio.SoftParsers.SyntaxBased.HeidenhainSyntaxs;

public class HeidenhainBlockSyntax : INcSyntax
{
    public List<string> FlagList { get; set; }

    public HeidenhainBlockSyntax(IEnumerable<string> flags)
    {
        // Copying the flags means later changes to the caller's sequence don't alter FlagList.
        FlagList = new List<string>(flags);
    }

    private string _preString = String.Empty;
    private string _endString = String.Empty;
    private string? _pattern;

    public string Name => nameof(HeidenhainBlockSyntax);
    
    public JsonObject ToArranged(JsonObject src)
    {
        var blocknumber = src[nameof(SoftNcUtil.BlockNumber)]?.GetValue<string>();
        if (blocknumber is null)return src;
        // Each flag is escaped so its characters match literally, e.g. flags "A" and "B.C" join to
        // "A|B\.C".
        var normal = String.Join('|', FlagList.Select(Regex.Escape));
        if (!Regex.Match(blocknumber, SoftNcUtil.Separator + normal + SoftNcUtil.Terminator).Success)
        {
            return src;
        }
        else
        {
            // The clone is detached from src, so callers can edit it without touching the input.
            return src.DeepClone().AsObject();
        }
    }
}
