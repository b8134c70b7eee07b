/*
 * Moves flag words out of an NC statement into a JSON array. Build joins the escaped FlagList
 * entries into one alternation. It finds every case-insensitive occurrence that follows
 * SoftNcUtil.RegexFlagPrefix and is followed by letters, digits, '-' or '.'. Each full match is
 * appended to the array at CategoryPath and cut out of the statement, and the shortened statement
 * is then stored.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Text.Json.Nodes;
using Hi.Common;
using Hi.Common.Collections;

namespace Hi.NcParsers.Syntaxs.Derived;

public class FlagSyntax : INcSyntax
{
    #region Public Properties

    public List<string> CategoryPath { get; set; }

    public List<string> FlagList { get; set; }

    #endregion


    #region Life Cycles

    public FlagSyntax(IEnumerable<string> categoryPath, IEnumerable<string> flags)
    {
        CategoryPath = new List<string>(categoryPath);
        FlagList     = new List<string>(flags);
    }

    #endregion


    #region Implementation of INcSyntax

    public string Name => NcSyntaxNames.Flag;

    public void Build(LazyLinkedListNode<SyntaxPiece> syntaxPieceNode)
    {
        JsonObject jsonObject = syntaxPieceNode.Value.JsonObject;

        string? statementString = jsonObject[Constants.str_statement]?.GetValue<string>();
        if (statementString == null)
            return;

        var prefix = string.Join("|", FlagList
                                  .Select(Regex.Escape));
        // With an empty FlagList the group matches nothing, so any such run of characters after
        // the prefix is taken.
        var regex = $"(?:{prefix})";
        var matches
            = Regex.Matches(statementString, SoftNcUtil.RegexFlagPrefix + regex + @"([a-zA-Z0-9-\.]+)", RegexOptions.IgnoreCase);
        
        // When nothing matches, the JSON stays untouched, because the array at CategoryPath is
        // requested only after a flag is found.
        if (!matches.Any()) return;
        var myFoundArray = JsonUtil.CallJsonArrayByPath(jsonObject, CategoryPath);
        int removedLength = 0;

        foreach (var match in matches)
        {
            var foundFlag = ((Match)match).Value;
            myFoundArray.Add(foundFlag);
            // Match indexes refer to the original string, so each removal is shifted left by the
            // total length already removed. For example, matches at 10 (length 4) and at 20 become
            // removals at 10 and 16.
            statementString = statementString.Remove(((Match)match).Index - removedLength, foundFlag.Length);
            removedLength += foundFlag.Length;
        }
        
        SoftNcUtil.SetJsonObject(jsonObject,statementString);
    }

    #endregion
}
