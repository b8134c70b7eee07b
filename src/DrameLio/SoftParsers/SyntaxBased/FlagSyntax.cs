/*
 * Pulls configured flag words out of the entry's script string. Matching ignores case. Each
 * matched text is appended to a JSON array at CategoryPath in a deep clone and removed from the
 * script, which SetScript then writes back. If the entry has no script or nothing matches, src is
 * returned as is.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Hi.Common;
using DrameLio.SoftParsers.Syntaxs;

namespace DrameLio.SoftParsers.SyntaxBased;
/// <summary>
/// Flag syntax.
/// </summary>
public partial class FlagSyntax : INcSyntax{
    private List<string> categoryPath;
    private List<string> flagList;

    /// <summary>
    /// Tag category path, Sequential ordering.
    /// </summary>
    public List<string> CategoryPath{
        get => this.categoryPath;
        set => this.categoryPath = value;
    }

    /// <summary>
    /// Tags, not case sensitive.
    /// </summary>
    public List<string> FlagList{
        get => this.flagList;
        set => this.flagList = value;
    }

    /// <summary>
    /// Constructor.
    /// </summary>
    /// <param name="categoryPath"></param>
    /// <param name="flags"></param>
    public FlagSyntax(IEnumerable<string> categoryPath, IEnumerable<string> flags){
        this.CategoryPath = new List<string>(categoryPath);
        this.FlagList = new List<string>(flags);
    }

    /// <inheritdoc/>
    public string Name => SyntaxName;

    /// <inheritdoc/>
    public JsonObject ToArranged(JsonObject src){
        var str = src[ScriptKey] ?. GetValue<string>();

        if (str == null){
            return src;
        }

        // Builds one alternation group of the escaped flags. For ["M3","M4"] it is GroupBegin +
        // "M3" + Alternation + "M4" + GroupEnd.
        var flags = GroupBegin + string.Join(Alternation, this.flagList.Select(Regex.Escape)) + GroupEnd;
        var pattern = SoftNcUtil.RegexFlagPrefix + flags + WordAndOrWs;
        // Matches are non-overlapping and in left-to-right order, which the index shifting below
        // relies on.
        var matches = Regex.Matches(str, pattern, RegexOptions.IgnoreCase);
        if (!matches.Any()){
            return src;
        }

        var obj = src.DeepClone() as JsonObject;

        var reader = JsonUtil.CallJsonArrayByPath(
             obj,
             this.categoryPath
        );

        // Indices refer to the original string, so each removal subtracts the length already cut.
        // For matches at 0 (length 3) and 10 (length 4), the second is removed at 10 - 3 = 7.
        var removedLength = 0;
        foreach (var match in matches){
            var flag = (match as Match).Value;
            // Stores the whole matched text, including whatever the prefix and trailing patterns
            // consumed.
            reader.Add(flag);
            str = str.Remove((match as Match).Index - removedLength, flag.Length);
            removedLength += flag.Length;
        }

        SoftNcUtil.SetScript(
             obj,
             str
        );

        return obj;
    }
}
