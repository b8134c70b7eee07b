/*
 * Cuts out a trailing comment that starts with a configurable symbol and records it, using the
 * symbol itself as the Region and the text after it as Content and Tail.
 */
using System.Text.RegularExpressions;

namespace Hi.NcParsers.Syntaxs.Derived.CommentSyntaxs {
    public class TailCommentSyntax : INcSyntax {
        /// <summary>
        /// Literal marker text; it is escaped before it goes into the regex, so symbols such as (
        /// need no escaping by the caller.
        /// </summary>
        public string TailSymbol { get; set; }

        public TailCommentSyntax(string tailSymbol) {
            TailSymbol = tailSymbol;
        }

        public string Name { get; } = "TailComment";

        public void Build(Common.Collections.LazyLinkedListNode<SyntaxPiece> syntaxPieceNode) {
            System.Text.Json.Nodes.JsonObject rootJsonObject = syntaxPieceNode.Value.JsonObject;

            string source = rootJsonObject["Source"]?.GetValue<string>();
            if(source == null) {
                return;
            }

            if(SetupSegment(ref source, TailSymbol, out string matchedText, out string commentStr)) {
                rootJsonObject["Comment"][@"Region"] = TailSymbol;
                rootJsonObject["Comment"][@"MatchedText"] = matchedText;
                rootJsonObject["Comment"]["Content"] = commentStr;
                rootJsonObject["Comment"]["Tail"] = commentStr;
                rootJsonObject["Source"] = source;
            }
        }

        private static bool SetupSegment(ref string source, string tailSymbol, out string matchedText, out string commentStr) {
            // There is no ^, so the match may start mid-line, but $ without Multiline needs the
            // rest to run to the end of Source or a final newline, so only a symbol on the last
            // line matches; with ";", the source "G1 X1 ;go" gives ";go".
            Match match = Regex.Match(source, Regex.Escape(tailSymbol) + @".*$\n?");
            matchedText = null;
            commentStr = null;
            if(match.Success) {
                matchedText = match.Value;
                source = source.Replace(matchedText, SoftNcCons.EmptyString);

                // Skips the symbol's full length, giving "go" for that example.
                commentStr = matchedText.Substring(tailSymbol.Length);
                return true;
            }
            else {
                return false;
            }
        }
    }
}
