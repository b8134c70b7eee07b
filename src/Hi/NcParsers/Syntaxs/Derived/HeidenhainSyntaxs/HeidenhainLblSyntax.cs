/*
 * Reads a label number or quoted name into Cycl under LblTag and removes it from Source before
 * SetCyclic.
 */
using System.Text.RegularExpressions;
using Hi.Common;
using Hi.Common.Collections;

namespace Hi.NcParsers.Syntaxs.Derived.HeidenhainSyntaxs {
    public class HeidenhainLblSyntax : INcSyntax {
        public string Name { get; } = "Lbl";

        public void Build(LazyLinkedListNode<SyntaxPiece> syntaxPieceNode) {
            System.Text.Json.Nodes.JsonObject rootJsonObject = syntaxPieceNode.Value.JsonObject;

            string source = rootJsonObject["Source"]?.GetValue<string>();
            if(source == null) {
                return;
            }

            // The lookbehind skips labels preceded by CALL, so "CALL LBL 5" is ignored while "LBL
            // 5" gives "5"; a quoted label is stored exactly as matched.
            Match match = Regex.Match(source, @"(?<!CALL\s+)Lbl\s+(\d+|" + SoftNcUtil.QuotedStringPattern + @")", RegexOptions.IgnoreCase);
            if(!match.Success) {
                return;
            }
            string value = match.Groups[1].Value;

            JsonUtil.CallJsonObjectByPath(rootJsonObject, new[] { "Cycl" })[SoftNcCons.LblTag] = value;

            source = source.Replace(match.Value, string.Empty);
            SoftNcUtil.SetCyclic(rootJsonObject, source);
        }
    }
}
