/*
 * Parses a linear move block: it removes the L keyword, reads axis tags as floats under the L
 * path, and passes the rest to SetCyclic.
 */
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Hi.Common.Collections;

namespace Hi.NcParsers.Syntaxs.Derived.HeidenhainSyntaxs {
    /// <summary>ヒデンハインの移動命令G0、G1に相当する命令</summary>
    /// <example>L X50 Y10 FMAX</example>
    public class HeidenhainLSyntax : INcSyntax {
        /// <summary>
        /// A copy of AxisTagList, so edits to TagList stay local to this instance.
        /// </summary>
        private List<string> _TagList = new (NcSyntaxUtil.AxisTagList.ToArray());
        public List<string> TagList { get => _TagList; set => _TagList = value; }

        public string Name { get; } = "L";

        public void Build(LazyLinkedListNode<SyntaxPiece> syntaxPieceNode) {
            JsonObject rootJsonObject = syntaxPieceNode.Value.JsonObject;

            string source = rootJsonObject["Source"]?.GetValue<string>();
            if(source == null) {
                return;
            }

            // The match is case-sensitive, and the word boundary plus the following whitespace
            // keep words such as LBL from matching; Remove drops only this first hit, so "L X50
            // Y10 FMAX" becomes "X50 Y10 FMAX".
            Match match = Regex.Match(source, @"\bL\s");
            if(!match.Success) {
                return;
            }
            source = source.Remove(match.Index, match.Length);

            NcSyntaxUtil.SetupParamJsonObject(rootJsonObject, new[] { "L" }, ref source, _TagList, SoftNcCons.OptionalSetupType, FloatTagSetupSyntax.ToFloat);

            SoftNcUtil.SetCyclic(rootJsonObject, source);
        }
    }
}
