/*
 * Recognises Heidenhain call lines and records them in the CALL object. A "CALL ..." line is tried
 * first and, when found, ends the work. Otherwise a "PGM CALL ..." line is tried. In both cases
 * the matched text is removed and the shortened statement is stored.
 */
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Hi.Common;
using Hi.Common.Collections;

namespace Hi.NcParsers.Syntaxs.Derived.HeidenhainSyntaxs;

public class HeidenhainCallSyntax : INcSyntax
{
    public string Name => NcSyntaxNames.HeidenhainCall;

    public void Build(LazyLinkedListNode<SyntaxPiece> syntaxPieceNode)
    {
        var jsonObject = syntaxPieceNode.Value.JsonObject;

        var statementString = jsonObject[Constants.str_statement]?.GetValue<string>();
        if (statementString == null)
            return;

        // The call must start the statement or a line. Group 1 is "CALL " plus the next run of
        // non-space characters, and group 2 captures a trailing SEARCH. An optional parenthesised
        // number is consumed but not stored. For example, "CALL LBL1 (3) SEARCH" gives mainName
        // "CALL LBL1" and search "SEARCH". "PGM CALL X" does not match here because PGM comes
        // before CALL on its line.
        var foundMatch = Regex.Match(
                                     statementString
                                   , @"(?:^|\n)\s*(CALL [^ ]*) *(?:\([0-9]*\))? *(SEARCH)?" 
                                   , RegexOptions.IgnoreCase
        );

        if (foundMatch.Success)
        {
            var myFoundObject = JsonUtil.CallJsonObjectByPath(jsonObject, [Constants.str_CALL]);
            myFoundObject[Constants.str_type]     = Constants.str_calledByCALLCall;
            myFoundObject[Constants.str_mainName] = foundMatch.Groups[1].Value;
            if (foundMatch.Groups[2].Success)
                myFoundObject[Constants.str_search] = foundMatch.Groups[2].Value;
            // Replace removes every copy of the matched text from the statement.
            statementString = statementString.Replace(foundMatch.Value, "");
            SoftNcUtil.SetJsonObject(jsonObject, statementString);
            return;
        }

        var regPgm = Regex.Match(statementString, "(?:^|\n)\\s*(PGM CALL [^ ]+) *", RegexOptions.IgnoreCase);
        if (regPgm.Success)
        {
            var myFoundObject = JsonUtil.CallJsonObjectByPath(jsonObject, [Constants.str_CALL]);
            // mainName keeps the "PGM CALL " prefix, as in "PGM CALL PART2".
            myFoundObject[Constants.str_type]     = "PGM CALL";
            myFoundObject[Constants.str_mainName] = regPgm.Groups[1].Value;
            statementString                       = statementString.Replace(regPgm.Value, "");

            SoftNcUtil.SetJsonObject(jsonObject, statementString);
        }
    }
}
