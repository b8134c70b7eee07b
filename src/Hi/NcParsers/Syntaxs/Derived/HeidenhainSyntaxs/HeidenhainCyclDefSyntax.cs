/*
 * Finds a CYCL DEF block that runs up to END PGM … MM, stores its first number under the CYCL DEF
 * key and its first line as CyclName, and passes the remaining lines to SetCyclic; the
 * datum-setting and datum-shift syntaxes read these keys.
 */
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Hi.Common.Collections;
using Hi.NcParsers.Syntaxs.Derived.HeidenhainSyntaxs.CyclDefSyntaxs;

namespace Hi.NcParsers.Syntaxs.Derived.HeidenhainSyntaxs {
    public class HeidenhainCyclDefSyntax : INcSyntax {
        public string Name { get; } = "CyclDef";
        public const string CyclDefConst = "CYCL DEF";

        public void Build(LazyLinkedListNode<SyntaxPiece> syntaxPieceNode) {
            JsonObject rootJsonObject = syntaxPieceNode.Value.JsonObject;

            string source = rootJsonObject["Source"]?.GetValue<string>();
            if(source == null) {
                return;
            }

            // [\s\S]*? is lazy and spans newlines, so the group stops at the first END PGM … MM
            // after the keyword.
            Match match = Regex.Match(source, SoftNcUtil.RegexFlagPrefix + Regex.Escape(CyclDefConst) + @"([\s\S]*?)END\s+PGM\s.+?MM", RegexOptions.IgnoreCase);
            if(!match.Success) {
                return;
            }
            string cyclStr = match.Value;
            source = source.Replace(cyclStr, match.Groups[1].Value); // プログラムの末尾からサイクルの文字列を削除

            // サイクル番号の取得
            string cyclNumberStr = Regex.Match(match.Groups[1].Value, @"\d+").Value;
            rootJsonObject[CyclDefConst] = int.Parse(cyclNumberStr);

            // サイクル名の取得
            // サイクル名
            // 1000 0 0 BOHRUNG SPEICHERN
            List<string> cyclLineList = source.Split(System.Environment.NewLine).ToList();
            rootJsonObject["CyclName"] = cyclLineList[0].Trim();
            cyclLineList.RemoveAt(0);
            source = string.Join(System.Environment.NewLine, cyclLineList);

            // サイクルの文字列をパラメーター形式へ変更
            SoftNcUtil.SetCyclic(rootJsonObject, source);
        }
    }
}
