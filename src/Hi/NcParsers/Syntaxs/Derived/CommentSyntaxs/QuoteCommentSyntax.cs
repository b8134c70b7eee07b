/*
 * Pulls the first match of SoftNcUtil.QuotedStringPattern out of Source and records it as a Quote
 * comment, with the match minus its first and last characters as both Content and Tail.
 */
using System.Text.RegularExpressions;

namespace Hi.NcParsers.Syntaxs.Derived.CommentSyntaxs {
    public class QuoteCommentSyntax : INcSyntax {
        /// <summary>
        /// Built once and shared by all instances, since the pattern never changes.
        /// </summary>
        private static readonly Regex Regex = new Regex(SoftNcUtil.QuotedStringPattern);

        public string Name { get; } = "QuoteComment";


        public void Build(Common.Collections.LazyLinkedListNode<SyntaxPiece> syntaxPieceNode) {
            System.Text.Json.Nodes.JsonObject rootJsonObject = syntaxPieceNode.Value.JsonObject;


            string source = rootJsonObject["Source"]?.GetValue<string>();
            if(source == null) { return; }

            if(SetupSegment(ref source, out string matchedText, out string commentStr)) {
                rootJsonObject["Comment"][@"Region"] = "Quote";
                rootJsonObject["Comment"][@"MatchedText"] = matchedText;
                rootJsonObject["Comment"]["Content"] = commentStr;
                rootJsonObject["Comment"]["Tail"] = commentStr;
                rootJsonObject["Source"] = source;
            }
        }

        private static bool SetupSegment(ref string source, out string matchedText, out string commentStr) {
            Match match = Regex.Match(source);
            matchedText = null;
            commentStr = null;
            if(match.Success) {
                matchedText = match.Value;
                // Replace removes every occurrence of the matched text, not just the first, so a
                // repeated identical quote is cleared in full while only one is recorded.
                source = source.Replace(matchedText, SoftNcCons.EmptyString);

                // Count() is the string length, so a five-character match gives its middle three
                // characters; the match must be at least two characters long.
                commentStr = matchedText.Substring(1, matchedText.Count() - 2);
                return true;
            }
            else {
                return false;
            }
        }
    }
}
