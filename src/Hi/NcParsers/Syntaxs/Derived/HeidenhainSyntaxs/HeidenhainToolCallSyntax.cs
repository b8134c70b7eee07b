/*
 * Parses a TOOL CALL block into a ToolCall object: first a tool-axis flag, then values tagged with
 * SRotationTag, FeedRateTag and NumberTag, then an untagged tool number, with the rest handed to
 * SetCyclic.
 */
using System.Text.RegularExpressions;
using Hi.Common;
using Hi.Common.Collections;

namespace Hi.NcParsers.Syntaxs.Derived.HeidenhainSyntaxs {
    /// <summary>ヒデンハインの予約語「TOOL CALL」をスキャンして、情報を抽出し、Syntaxに記録するSyntax(NcSyntax)</summary>
    /// <example>TOOL CALL 1 Z S3000 F2000</example>
    public class HeidenhainToolCallSyntax : INcSyntax {
        public string Name { get; } = "ToolCall";

        public void Build(LazyLinkedListNode<SyntaxPiece> syntaxPieceNode) {
            System.Text.Json.Nodes.JsonObject rootJsonObject = syntaxPieceNode.Value.JsonObject;

            string source = rootJsonObject["Source"]?.GetValue<string>();
            if(source == null) {
                return;
            }

            if(!SoftNcUtil.GrabFlag(ref source, "TOOL\\s+CALL")) {
                return;
            }

            System.Text.Json.Nodes.JsonObject toolCallJsonObject = JsonUtil.CallJsonObjectByPath(rootJsonObject, new[] { "ToolCall" });

            // Only one axis is recorded: Z is tried first, then Y, then X.
            if(SoftNcUtil.GrabFlag(ref source, NcCons.ZAxisTag)) {
                toolCallJsonObject[NcCons.ToolAxis] = NcCons.ZAxisTag;
            }
            else if(SoftNcUtil.GrabFlag(ref source, NcCons.YAxisTag)) {
                toolCallJsonObject[NcCons.ToolAxis] = NcCons.YAxisTag;
            }
            else if(SoftNcUtil.GrabFlag(ref source, NcCons.XAxisTag)) {
                toolCallJsonObject[NcCons.ToolAxis] = NcCons.XAxisTag;
            }

            SetupParam(ref source, NcCons.SRotationTag, toolCallJsonObject);
            SetupParam(ref source, NcCons.FeedRateTag, toolCallJsonObject);
            SetupParam(ref source, NcCons.NumberTag, toolCallJsonObject);
            // Runs after the tagged Number, so an untagged number found here overwrites that
            // value.
            SetupDefault(ref source, toolCallJsonObject);

            // 残り
            SoftNcUtil.SetCyclic(rootJsonObject, source);
        }

        private static void SetupParam(ref string source, string flagStr, System.Text.Json.Nodes.JsonObject json) {
            {
                // The flag goes into the pattern unescaped, an optional = may follow it, and the
                // value is digits or a Q parameter; with flag S, "S=3000" and "SQ5" give "3000"
                // and "Q5", stored as strings under the flag's name.
                Match match = Regex.Match(source, SoftNcUtil.RegexFlagPrefix + flagStr + @"=?(Q?\d+)", RegexOptions.IgnoreCase);
                if(!match.Success) {
                    return;
                }

                source = source.Replace(match.Value, string.Empty);
                json[flagStr] = match.Groups[1].Value;
            }
        }

        /// <summary>
        /// Looks for an untagged tool number, first directly after TOOL CALL, then at the start of
        /// the remaining text.
        /// </summary>
        private static void SetupDefault(ref string source, System.Text.Json.Nodes.JsonObject json) {
            // The match is case-sensitive and the lookbehind ends at CALL, so "TOOL CALL5" matches
            // but "TOOL CALL 5" does not.
            const string pattern = @"(?<=TOOL\s+CALL)(Q?\d+)";
            Match match = Regex.Match(source, pattern);
            if(match.Success) {
                json[NcCons.NumberTag] = match.Groups[1].Value;
                source = source.Remove(match.Index, match.Length);
                return;
            }
            const string pattern2 = @"^\s*(Q?\d+)";
            Match match2 = Regex.Match(source, pattern2);
            if(match2.Success) {
                json[NcCons.NumberTag] = match2.Groups[1].Value;
                // The removed span includes the leading whitespace, so " 12 rest" becomes " rest".
                source = source.Remove(match2.Index, match2.Length);
            }
        }
    }
}
