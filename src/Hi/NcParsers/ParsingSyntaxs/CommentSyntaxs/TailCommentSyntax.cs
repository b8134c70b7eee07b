using System.Text.RegularExpressions;
using System.Xml.Linq;
using Hi.Common.Collections;
using Hi.Common.XmlUtils;
using Hi.NcParsers.Dependencys;
using Hi.NcParsers.Syntaxs;

namespace Hi.NcParsers.ParsingSyntaxs.CommentSyntaxs
{
    /// <summary>
    /// Takes the comment that runs from the first of <see cref="TailSymbols"/> to the end of the block (";" comments)
    /// out of the unparsed text and records its content under <see cref="SentenceJsonElements.Comment"/>.
    /// A symbol inside a double-quoted string does not start a comment.
    /// </summary>
    public class TailCommentSyntax : ISituNcSyntax, IMakeXmlSource
    {
        public static void Reg(XFactory factory = null)
        {
            factory ??= XFactory.Default;
            factory.Generators.TryAdd(XName, (d, _, _, _, _) => new TailCommentSyntax(d));
        }

        public static string XName => nameof(TailCommentSyntax);

        public List<string> TailSymbols { get; set; }

        public TailCommentSyntax(string tailSymbol) { TailSymbols = [tailSymbol]; }

        public TailCommentSyntax(IEnumerable<string> tailSymbols) { TailSymbols = [.. tailSymbols]; }

        public TailCommentSyntax(XElement src) { TailSymbols = src?.Elements(TailSymbolName).Select(e => e.Value).ToList() ?? []; }

        const string TailSymbolName = "TailSymbol";

        public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
            => new(XName, TailSymbols.Select(s => new XElement(TailSymbolName, s)));

        public string Name => XName;

        public void Build(LazyLinkedListNode<SyntaxPiece> syntaxPieceNode, List<INcDependency> ncDependencyList, NcDiagnosticProgress ncDiagnosticProgress)
        {
            var json = syntaxPieceNode.Value.JsonObject;
            var symbols = TailSymbols.Where(s => !string.IsNullOrEmpty(s)).ToList();
            if (symbols.Count == 0 || json[SoftNcUtil.UnparsedTextPath]?.GetValue<string>() is not { } text) return;
            var m = Regex.Match(text, "^(?:[^\"]|\"[^\"]*\")*?(?<t>(?:" + string.Join("|", symbols.Select(Regex.Escape)) + ")(?<c>.*))$", RegexOptions.Singleline);
            if (!m.Success) return;
            QuoteCommentSyntax.AppendComment(json, m.Groups["c"].Value.Trim());
            SoftNcUtil.SetAndTrimUnparsedText(json, text[..m.Groups["t"].Index]);
        }
    }
}
