/*
 * Turns an Fn assignment into a single JSON entry, keyed by the text between Fn and the first =
 * and valued with the rest of the text, and removes Source rather than passing leftovers on.
 */
using System.Text.RegularExpressions;
using Hi.Common.Collections;

namespace Hi.NcParsers.Syntaxs.Derived.HeidenhainSyntaxs {
    public class HeidenhainFnSyntax : INcSyntax {
        public string Name { get; } = "Fn";

        public void Build(LazyLinkedListNode<SyntaxPiece> syntaxPieceNode) {
            System.Text.Json.Nodes.JsonObject rootJsonObject = syntaxPieceNode.Value.JsonObject;

            string sourceText = rootJsonObject["Source"]?.GetValue<string>();
            if(sourceText == null) {
                return;
            }

            const string prefix = @"Fn\s";

            Match functionMatch = Regex.Match(sourceText, SoftNcUtil.RegexFlagPrefix + prefix, RegexOptions.IgnoreCase);
            if(!functionMatch.Success) {
                return;
            }

            const string functionPattern = @"Fn\s.+?=";
            Match functionMatch2 = Regex.Match(sourceText, SoftNcUtil.RegexFlagPrefix + functionPattern, RegexOptions.IgnoreCase);
            if(!functionMatch2.Success) {
                return;
            }
            // The key is not trimmed: for the matched text "FN 0: Q1 =" it is " 0: Q1 ".
            string function = Regex.Match(functionMatch2.Value, @"(?<=Fn).+(?==)", RegexOptions.IgnoreCase).Value;
            sourceText = sourceText.Replace(functionMatch2.Value, string.Empty);

            // Every occurrence of the key and every = are removed from the remaining text, so " 5"
            // stays " 5" as the value.
            string valueStr = sourceText.Replace(function, string.Empty).Replace(@"=", string.Empty);

            rootJsonObject.Remove("Source");
            rootJsonObject[function] = valueStr;
        }
    }
}
