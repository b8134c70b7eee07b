/*
 * Handles cycle 247. It reads a #n preset number or, failing that, float-tagged parameters, taken
 * from Source or, when Source is null, from the CyclName text left by HeidenhainCyclDefSyntax. It
 * then passes what remains to SoftNcUtil.SetCyclic.
 */
using System.Text.RegularExpressions;
using Hi.Common;
using Hi.Common.Collections;

namespace Hi.NcParsers.Syntaxs.Derived.HeidenhainSyntaxs.CyclDefSyntaxs {
    /// <summary>サイクルから座標系の設定命令</summary>
    /// <example>2 DATUM SETTING ~ Q303=+0</example>
    public class HeidenhainDatumSettingSyntax : INcSyntax {
        private List<string> _TagList;
        public List<string> TagList { get => _TagList; set => _TagList = value; }

        public HeidenhainDatumSettingSyntax() {
            // Copies FloatTagList, so edits to this instance's list leave the shared one
            // unchanged.
            TagList = new List<string>(NcSyntaxUtil.FloatTagList);
        }

        public string Name { get; } = "DatumSetting";

        public void Build(LazyLinkedListNode<SyntaxPiece> syntaxPieceNode) {
            System.Text.Json.Nodes.JsonObject rootJsonObject = syntaxPieceNode.Value.JsonObject;
            // Pieces with no CYCL DEF number, or with any number other than 247, are left alone.
            if(rootJsonObject[HeidenhainCyclDefSyntax.CyclDefConst]?.AsValue().GetValue<int>() != 247) {
                return;
            }

            string source = rootJsonObject["Source"]?.GetValue<string>();
            // A null Source means the parameters live in CyclName; for example, "DATUM SETTING #3"
            // becomes "#3" here.
            bool isLoadSource = source == null;

            if(isLoadSource) {
                string cyclName = rootJsonObject["CyclName"]?.GetValue<string>() ?? string.Empty;
                if(cyclName.StartsWith("DATUM SETTING", StringComparison.OrdinalIgnoreCase)) {
                    source = cyclName.Substring("DATUM SETTING".Length).Trim();
                }
                else {
                    source = cyclName;
                }
            }

            // 数値とStateの組のパターン
            const string numPattern = @"#(\d+)";
            Match numMatch = Regex.Match(source, numPattern);
            if(numMatch.Success) {
                // Stored as a string, such as "3" for "#3"; the remaining text then goes through
                // RemoveWhiteSpaceLines.
                rootJsonObject["PreSetNumber"] = numMatch.Groups[1].Value.Trim();
                source = StringUtil.RemoveWhiteSpaceLines(source.Replace(numMatch.Value, SoftNcCons.EmptyString));
            }
            else {
                NcSyntaxUtil.SetupParamJsonObject(rootJsonObject, new[] { "DATUM SETTING" }, ref source, TagList, SoftNcCons.OptionalSetupType, FloatTagSetupSyntax.ToFloat);
            }

            if(isLoadSource) {
                // Once its parameter text has been consumed, CyclName is reset to the bare cycle
                // name.
                rootJsonObject["CyclName"] = "DATUM SETTING";
            }

            SoftNcUtil.SetCyclic(rootJsonObject, source);
        }
    }
}
