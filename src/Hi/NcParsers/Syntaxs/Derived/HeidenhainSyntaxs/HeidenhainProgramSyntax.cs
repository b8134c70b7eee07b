/*
 * Reads the program name and unit from a BEGIN PGM header into a Program object and passes the
 * rest of Source to SetCyclic.
 */
using System.Text.RegularExpressions;
using Hi.Common;
using Hi.Common.Collections;

namespace Hi.NcParsers.Syntaxs.Derived.HeidenhainSyntaxs {
    /// <summary>ヒデンハインの予約語「BEGIN PGM 永久辺エッジ MM」をスキャンして、情報を抽出し、Syntaxに記録するSyntax(NcSyntax)</summary>
    /// <example>BEGIN PGM 永久辺エッジ MM</example>
    public class HeidenhainProgramSyntax : INcSyntax {
        public string Name { get; } = "Program";

        public void Build(LazyLinkedListNode<SyntaxPiece> syntaxPieceNode) {
            System.Text.Json.Nodes.JsonObject rootJsonObject = syntaxPieceNode.Value.JsonObject;

            string source = rootJsonObject["Source"]?.GetValue<string>();
            if(source == null) {
                return;
            }

            // The name must contain no whitespace, and only MM or INCH, in any case, is accepted
            // as the unit.
            Match match = Regex.Match(source, @"BEGIN\s+PGM\s+(\S+)\s+(MM|INCH)", RegexOptions.IgnoreCase);
            if(!match.Success) {
                return;
            }

            System.Text.Json.Nodes.JsonObject programJsonObject = JsonUtil.CallJsonObjectByPath(rootJsonObject, new[] { "Program" });
            // The name is upper-cased but the unit keeps its written case, so "begin pgm part1 mm"
            // gives PART1 and mm.
            programJsonObject["ProgramName"] = match.Groups[1].Value.ToUpper();
            programJsonObject["Unit"] = match.Groups[2].Value;
            programJsonObject["ProgramType"] = match.Groups[3].Value.ToUpper();

            source = source.Replace(match.Value, string.Empty);
            SoftNcUtil.SetCyclic(rootJsonObject, source);
        }
    }
}
