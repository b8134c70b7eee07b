/*
 * Handles cycle 7 the same way as the datum-setting syntax: its text comes from Source or, when
 * that is null, from CyclName after the DATUM SHIFT prefix, and a #n preset number is tried before
 * any tagged parameters.
 */
using System.Text.RegularExpressions;
using Hi.Common.Collections;

namespace Hi.NcParsers.Syntaxs.Derived.HeidenhainSyntaxs.CyclDefSyntaxs {
    public class HeidenhainDatumShiftSyntax : INcSyntax {
        /// <summary>
        /// A copy of FloatTagList, so per-instance edits leave the shared list unchanged.
        /// </summary>
        private List<string> _TagList = new (NcSyntaxUtil.FloatTagList);
        public List<string> TagList { get => _TagList; set => _TagList = value; }

        public string Name { get; } = "DatumShift";

        public void Build(LazyLinkedListNode<SyntaxPiece> syntaxPieceNode) {
            System.Text.Json.Nodes.JsonObject rootJsonObject = syntaxPieceNode.Value.JsonObject;
            if(rootJsonObject[HeidenhainCyclDefSyntax.CyclDefConst]?.AsValue().GetValue<int>() != 7) {
                return;
            }

            string source = rootJsonObject["Source"]?.GetValue<string>();
            bool isLoadSource = source == null;

            if(isLoadSource) {
                string cyclName = rootJsonObject["CyclName"]?.GetValue<string>() ?? string.Empty;
                if(cyclName.StartsWith("DATUM SHIFT", StringComparison.OrdinalIgnoreCase)) {
                    source = cyclName.Substring("DATUM SHIFT".Length).Trim();
                }
                else {
                    source = cyclName;
                }
            }

            {
                // 数値をタグへ
                string numPattern = SoftNcUtil.RegexFlagPrefix + @"#(\d+)";
                Match numMatch = Regex.Match(source, numPattern);
                if(numMatch.Success) {
                    // Unlike cycle 247, the number is stored as an int, and on this path the text
                    // is neither trimmed nor passed to SetCyclic.
                    rootJsonObject["PreSetNumber"] = int.Parse(numMatch.Groups[1].Value);
                }
                else {
                    // Only when there is no #n preset are float-tagged values read under DATUM
                    // SHIFT and the rest handed to SetCyclic.
                    NcSyntaxUtil.SetupParamJsonObject(rootJsonObject, new[] { "DATUM SHIFT" }, ref source, TagList, SoftNcCons.OptionalSetupType, FloatTagSetupSyntax.ToFloat);
                    SoftNcUtil.SetCyclic(rootJsonObject, source);
                }
            }

            if(isLoadSource) {
                rootJsonObject["CyclName"] = "DATUM SHIFT";
            }
        }
    }
}
