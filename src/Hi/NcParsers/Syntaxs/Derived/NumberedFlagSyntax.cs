/*
 * Works like the flag syntax but for codes followed by a number. Each case-insensitive match is a
 * CodePrefixes entry plus an integer, or a decimal when AllowDecimal is set. Each match is
 * appended whole, including whatever RegexFlagPrefix matched, to the array at CategoryPath and
 * removed from the statement. The statement is then stored.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Text.Json.Nodes;
using Hi.Common;
using Hi.Common.Collections;

namespace Hi.NcParsers.Syntaxs.Derived;

public class NumberedFlagSyntax : INcSyntax
{
    #region Public Properties

    public List<string> CategoryPath { get; set; }

    public List<string> CodePrefixes { get; set; }

    public bool AllowDecimal { get; set; }

    #endregion


    #region Life Cycles

    public NumberedFlagSyntax(IEnumerable<string> categoryPath,
        IEnumerable<string> codePrefixes,
        bool allowDecimal = true
    )
    {
        CategoryPath = new List<string>(categoryPath);
        CodePrefixes = new List<string>(codePrefixes);
        AllowDecimal = allowDecimal;
    }

    #endregion


    #region Implementation of INcSyntax

    public string Name => NcSyntaxNames.NumberedFlag;

    public void Build(LazyLinkedListNode<SyntaxPiece> syntaxPieceNode)
    {
        JsonObject jsonObject = syntaxPieceNode.Value.JsonObject;

        string? statementString = jsonObject[Constants.str_statement]?.GetValue<string>();
        if (statementString == null)
            return;

        var prefix = string.Join("|", CodePrefixes
                                  .Select(Regex.Escape));
        var regex  = $"(?:{prefix})";

        // With AllowDecimal false, "M3.5" yields "M3" because the lookahead accepts the following
        // '.', which leaves ".5" in the statement. With AllowDecimal true the match is "M3.5".
        var intOrDecimal = AllowDecimal ? @"([0-9]+(\.[0-9]+)?)" : "([0-9]+)";
        var pattern      = SoftNcUtil.RegexFlagPrefix + regex + intOrDecimal + @"(?=[^0-9]|$)";
        var matches      = Regex.Matches(statementString, pattern, RegexOptions.IgnoreCase);
        if (!matches.Any()) return;
        // The array is requested only after a match exists, so a statement without codes leaves
        // the JSON unchanged.
        var myFoundArray = JsonUtil.CallJsonArrayByPath(jsonObject, CategoryPath);
        int removedLength = 0;

        foreach (var match in matches)
        {
            var foundFlag = ((Match)match).Value;
            myFoundArray.Add(foundFlag);
            // Indexes come from the unmodified string, hence the running offset. Removing "M3"
            // (length 2) at 0 moves a later match at 4 to 2.
            statementString = statementString.Remove(((Match)match).Index - removedLength, foundFlag.Length);
            removedLength += foundFlag.Length;
        }

        SoftNcUtil.SetJsonObject(jsonObject, statementString);
    }

    #endregion
}
