/*
 * Removes each comment between the open and close symbols from a block's unparsed text and appends
 * its trimmed content to the block's comment entry. Build reads the text at
 * SoftNcUtil.UnparsedTextPath, records every match in order, then blanks the matches out and
 * stores the trimmed rest back. The symbols default to ISO parentheses, round-trip through XML,
 * and Reg makes the syntax creatable by XName.
 */
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Hi.Common.Collections;
using Hi.Common.XmlUtils;
using Hi.NcParsers.Dependencys;
using Hi.NcParsers.Syntaxs;

namespace Hi.NcParsers.ParsingSyntaxs.CommentSyntaxs
{
    /// <summary>
    /// Takes every comment enclosed by <see cref="OpenSymbol"/> and <see cref="CloseSymbol"/> (ISO "( ... )")
    /// out of the unparsed text and records its content under <see cref="SentenceJsonElements.Comment"/>.
    /// </summary>
    public class QuoteCommentSyntax : ISituNcSyntax, IMakeXmlSource
    {
        public static void Reg(XFactory factory = null)
        {
            factory ??= XFactory.Default;
            // TryAdd leaves any generator already registered under XName in place, so a second
            // call changes nothing.
            factory.Generators.TryAdd(XName, (d, _, _, _, _) => new QuoteCommentSyntax(d));
        }

        public static string XName => nameof(QuoteCommentSyntax);

        public string OpenSymbol { get; set; } = "(";
        public string CloseSymbol { get; set; } = ")";

        public QuoteCommentSyntax() { }

        public QuoteCommentSyntax(XElement src)
        {
            // A null source or a missing element keeps the parenthesis default.
            OpenSymbol = src?.Element(nameof(OpenSymbol))?.Value ?? OpenSymbol;
            CloseSymbol = src?.Element(nameof(CloseSymbol))?.Value ?? CloseSymbol;
        }

        public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
            => new(XName, new XElement(nameof(OpenSymbol), OpenSymbol), new XElement(nameof(CloseSymbol), CloseSymbol));

        public string Name => XName;

        public void Build(LazyLinkedListNode<SyntaxPiece> syntaxPieceNode, List<INcDependency> ncDependencyList, NcDiagnosticProgress ncDiagnosticProgress)
        {
            var json = syntaxPieceNode.Value.JsonObject;
            if (json[SoftNcUtil.UnparsedTextPath]?.GetValue<string>() is not { } text) return;
            var close = Regex.Escape(CloseSymbol);
            // Content stops before the first close symbol, and a comment with no close runs to the
            // end of the text: "X1 (A) Y2 (B" yields A and B.
            var matches = Regex.Matches(text, Regex.Escape(OpenSymbol) + "(?<c>(?:(?!" + close + ").)*)(?:" + close + "|$)");
            if (matches.Count == 0) return;
            foreach (Match m in matches)
                AppendComment(json, m.Groups["c"].Value.Trim());
            // Removing from the last match backwards keeps earlier indices valid. Each comment
            // becomes one space, so "X1(A)Y2" leaves "X1 Y2", not "X1Y2".
            for (int i = matches.Count - 1; i >= 0; i--)
                text = text.Remove(matches[i].Index, matches[i].Length).Insert(matches[i].Index, " ");
            SoftNcUtil.SetAndTrimUnparsedText(json, text);
        }

        /// <summary>Appends a comment to the block's comment text, one space between comments.</summary>
        internal static void AppendComment(JsonObject json, string comment)
        {
            var prev = json[SentenceJsonElements.Comment]?.GetValue<string>();
            // A comment already recorded is kept and extended: "(A)(B)" ends as "A B".
            json[SentenceJsonElements.Comment] = string.IsNullOrEmpty(prev) ? comment : prev + " " + comment;
        }
    }
}
