/*
 * Splits embedded C# script fragments out of the csScript setup string of an NC block.
 * GrabCsScript uses two regexes to find the text after a ";[cs]" marker and the text after a
 * ";[csCS]" marker. It removes each fragment it finds from the string and reports whether either
 * marker was present. Build then writes the shortened string back to setup and stores the
 * fragments in the attribute object.
 */
using System.Linq;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Hi.Common.Collections;

namespace Hi.NcParsers.Syntaxs.Derived;

public class CsScriptSyntax : INcSyntax
{
    #region Static Members

    /// <summary>
    /// Matches ";[cs]" and one or more following characters, stopping before the next ";[csCS]" or
    /// a line break, since "." does not match newlines. The match is case-sensitive.
    /// </summary>
    private static Regex RegexCs { get; } = new Regex(Regex.Escape(";[cs]") + "(?:(?!" + Regex.Escape(";[csCS]") + ").)+");
    /// <summary>
    /// The mirror pattern, which matches ";[csCS]" and the text up to the next ";[cs]" or line
    /// break.
    /// </summary>
    private static Regex RegexCsCS { get; } = new Regex(Regex.Escape(";[csCS]") + "(?:(?!" + Regex.Escape(";[cs]") + ").)+");

    private static bool GrabCsScript(ref string? statementString, out string? myScript, out string? customScript)
    {
        var isScript = false;
        myScript = null;
        customScript = null;

        if (statementString == null || statementString.IndexOf(";") == -1)
            return isScript = false;

        // Only the first occurrence of each marker is taken. A failed match has an empty Value,
        // which the whitespace checks below treat as absent.
        var matchCsScript = RegexCs.Match(statementString)?.Value;
        var matchCsCsScript = RegexCsCS.Match(statementString)?.Value;


        if (string.IsNullOrWhiteSpace(matchCsScript))
            myScript = null;
        else
        {
            isScript = true;
            // Replace removes every copy of the matched text, not only the first. The Substring
            // below strips the five-character marker, so ";[cs]a=1" gives "a=1".
            statementString = statementString.Replace(matchCsScript, "");
            myScript = matchCsScript.Substring(";[cs]".Count());
        }

        if (string.IsNullOrWhiteSpace(matchCsCsScript))
            customScript = null;
        else
        {
            isScript = true;
            statementString = statementString.Replace(matchCsCsScript, "");
            customScript = matchCsCsScript.Substring(";[csCS]".Count());
        }

        return isScript;
    }

    #endregion


    #region Implementation of INcSyntax

    public string Name => NcSyntaxNames.CsScript;

    public void Build(LazyLinkedListNode<SyntaxPiece> syntaxPieceNode)
    {
        var jsonObject = syntaxPieceNode.Value.JsonObject;

        // Build returns when the statement is missing, even though it then works on the setup
        // csScript node.
        if (jsonObject[Constants.str_statement]?.GetValue<string>() == null)
            return;

        var setupNode = jsonObject[Constants.str_setup]?[Constants.str_csScript];
        if (setupNode != null)
        {
            var statementString = setupNode.GetValue<string>();

            if (GrabCsScript(ref statementString, out var myScript
                           , out var customScript))
            {
                // The setup string is written back only when at least one fragment was found.
                jsonObject[Constants.str_setup][Constants.str_csScript] = statementString;
                if (myScript != null)
                    jsonObject[Constants.str_attribute][Constants.cs_myScript] = myScript;
                if (customScript != null)
                    jsonObject[Constants.str_attribute][Constants.cs_customScript] = customScript;
            }
        }
    }

    #endregion
}
