/*
 * Reads a head index, which is HeadSymbol followed by digits, from the start of the statement. It
 * records the symbol and the number in the head object and keeps only the text after the match.
 */
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Hi.Common;
using Hi.Common.Collections;

namespace Hi.NcParsers.Syntaxs.Derived.IndexSyntaxs;

public class HeadIndexSyntax : INcSyntax
{
    public string HeadSymbol { get; set; }

    public HeadIndexSyntax(string headSymbol)
    {
        HeadSymbol = headSymbol;
    }

    public string Name => NcSyntaxNames.HeadIndex;

    public void Build(LazyLinkedListNode<SyntaxPiece> syntaxPieceNode)
    {
        var jsonObject = syntaxPieceNode.Value.JsonObject;

        var statementString = jsonObject[Constants.str_statement]?.GetValue<string>();
        if (statementString == null)
            return;

        // The lookbehind allows only whitespace before the symbol, so the symbol must be the first
        // non-blank text. The lookahead keeps the digit run whole. With HeadSymbol "N", "  N120
        // G1" gives index 120 and leaves " G1".
        var match = Regex.Match(statementString,
                                @"(?<=^[ \n\r\t]*)" + Regex.Escape(HeadSymbol) + @"[0-9]+(?=$|[^0-9])"
        );
        if (!match.Success)
            return;

        var myFoundObject = JsonUtil.CallJsonObjectByPath(jsonObject , [Constants.str_head]);
        // The sequence field holds the symbol text, not the number.
        myFoundObject[Constants.str_sequence] = HeadSymbol;
        // int.Parse throws OverflowException for a digit run beyond the int range.
        myFoundObject[Constants.str_index]    = int.Parse(match.Value.Substring(HeadSymbol.Length));
        statementString                       = statementString.Substring(match.Index + match.Length);

        SoftNcUtil.SetJsonObject(jsonObject, statementString);
    }
}
