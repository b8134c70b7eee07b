/*
 * Extracts codes that carry parameters into a JSON object at CategoryPath, keyed by the code text.
 * Build repeatedly finds the first code in the statement. It limits the text after the code at the
 * first terminate word or VarPrefix and lets NcSyntaxUtil.GrabTagSetup take the parameters from
 * that span. It then rebuilds the statement without the code. The loop ends when no code remains,
 * and the result is stored.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Hi.Common;
using Hi.Common.Collections;

namespace Hi.NcParsers.Syntaxs.Derived;

public class ParameterizedFlagSyntax : INcSyntax
{
    #region Life Cycles

    public ParameterizedFlagSyntax(
        IEnumerable<string> categoryPath,
        IEnumerable<string> codePrefixes,
        IEnumerable<string> paramPrefixes,
        string varPrefix,
        IEnumerable<string>? terminateWords = null)
    {
        CategoryPath   = new List<string>(categoryPath);
        CodePrefixes   = new List<string>(codePrefixes);
        ParamPrefixes  = new List<string>(paramPrefixes);
        VarPrefix      = varPrefix;
        // A null terminateWords becomes an empty list, which disables the terminate regex below.
        TerminateWords = terminateWords != null ? new List<string>(terminateWords) : new List<string>();
    }

    #endregion


    #region Public Properties

    public List<string> CategoryPath { get; set; }

    public List<string> CodePrefixes { get; set; }

    public List<string> ParamPrefixes { get; set; }

    public string VarPrefix { get; set; }

    public List<string> TerminateWords { get; set; }

    #endregion


    #region Implementation of INcSyntax

    public string Name => NcSyntaxNames.ParameterizedFlag;

    public void Build(LazyLinkedListNode<SyntaxPiece> syntaxPieceNode)
    {
        var jsonObject = syntaxPieceNode.Value.JsonObject;

        var statementString = jsonObject[Constants.str_statement]?.GetValue<string>();
        if (statementString == null)
            return;
        // 依長度降順排列，確保 M25 優先於 M2
        var    sorted   = CodePrefixes.OrderByDescending(d => d.Length);
        string prefix   = string.Join("|", sorted.Select(Regex.Escape));
        // The capturing group makes Groups[1] give the code as written in the statement, whatever
        // case matched.
        string regex    = $"({prefix})";
        string fullPart = SoftNcUtil.RegexFlagPrefix + regex;
        var    foundMatch = Regex.Match(statementString, fullPart, RegexOptions.IgnoreCase);
        if (!foundMatch.Success)
            return;

        JsonObject   myFoundObject    = JsonUtil.CallJsonObjectByPath(jsonObject, CategoryPath);
        Regex?       terminateRegex   = null;
        // VarPrefix joins the terminate pattern only when terminate words exist. Without them, the
        // whole rest of the statement is offered to GrabTagSetup.
        if (TerminateWords.Count > 0)
        {
            var terminatePart = string.Join("|", TerminateWords.Select(Regex.Escape));
            terminateRegex = new Regex(@$"(?:{terminatePart}|{Regex.Escape(VarPrefix)})",
                                      RegexOptions.IgnoreCase);
        }

        while (foundMatch.Success)
        {
            var foundFlag  = foundMatch.Groups[1].Value;
            var startIndex = foundMatch.Index + foundMatch.Length;

            // 截取旗標後的剩餘字串
            string afterString    = statementString.Substring(startIndex);
            var terminateString = Constants.str_EmptyStr;

            // 檢查是否包含終止字，如果有則優先切割
            if (terminateRegex != null)
            {
                var terminateMatch = terminateRegex.Match(afterString);
                if (terminateMatch.Success)
                {
                    // For example, after "M25" with VarPrefix "#", the text " P3 #5" splits into "
                    // P3 " for parsing and "#5", which is held back and appended afterwards.
                    terminateString = afterString.Substring(terminateMatch.Index);
                    afterString = afterString.Substring(0, terminateMatch.Index);
                }
            }

            var setupList = NcSyntaxUtil.GrabTagSetup(ref afterString, ParamPrefixes, VarPrefix);
            if (setupList.Count > 0)
            {
                var myFoundObject2 = new JsonObject();
                foreach (var item in setupList)
                    myFoundObject2[item.Tag.ToUpperInvariant()] = item.Setup;
                // A repeated code overwrites its earlier entry, and tag keys are upper-cased. A
                // code with no parameters gets no entry but is still dropped from the statement.
                myFoundObject[foundFlag] = myFoundObject2;

                // 將 `#00123`切掉;
                statementString = statementString.Substring(0, foundMatch.Index) + afterString + terminateString;
            }
            else
            {
                // Both branches leave out the span from the code's start to startIndex, so the
                // code itself is removed. This shrinking is what lets the loop end.
                statementString = statementString.Substring(0, foundMatch.Index) + afterString + terminateString;
            }

            // The search restarts from the beginning of the rebuilt string, because earlier
            // indexes no longer hold.
            foundMatch = Regex.Match(statementString, fullPart, RegexOptions.IgnoreCase);
        }

        SoftNcUtil.SetJsonObject(jsonObject, statementString);
    }

    #endregion
}
