using System.Text.Json.Nodes;
using System.Xml.Linq;
using Hi.Common.Collections;
using Hi.Common.XmlUtils;
using Hi.NcParsers.Dependencys;
using Hi.NcParsers.Syntaxs;

namespace Hi.NcParsers.ParsingSyntaxs
{
    /// <summary>
    /// Tape boundary: a block that starts with <see cref="BoundarySymbol"/> ("%") begins or ends the tape.
    /// The block is marked under <see cref="NcKeyNames.ProgramBoundary"/> and the rest of its text,
    /// which the control does not execute, is kept as its comment.
    /// </summary>
    public class TapeBoundarySyntax : ISituNcSyntax, IMakeXmlSource
    {
        /// <summary>Value of <see cref="NcKeyNames.ProgramOrInitialize"/> for a tape boundary.</summary>
        public const string TapeValue = "Tape";

        public static void Reg(XFactory factory = null)
        {
            factory ??= XFactory.Default;
            factory.Generators.TryAdd(XName, (d, _, _, _, _) => new TapeBoundarySyntax(d));
        }

        public static string XName => nameof(TapeBoundarySyntax);

        public string BoundarySymbol { get; set; } = "%";

        public TapeBoundarySyntax() { }

        public TapeBoundarySyntax(XElement src)
        {
            BoundarySymbol = src?.Element(nameof(BoundarySymbol))?.Value ?? BoundarySymbol;
        }

        public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
            => new(XName, new XElement(nameof(BoundarySymbol), BoundarySymbol));

        public string Name => XName;

        public void Build(LazyLinkedListNode<SyntaxPiece> syntaxPieceNode, List<INcDependency> ncDependencyList, NcDiagnosticProgress ncDiagnosticProgress)
        {
            var json = syntaxPieceNode.Value.JsonObject;
            var text = json[SoftNcUtil.UnparsedTextPath]?.GetValue<string>()?.TrimStart();
            if (string.IsNullOrEmpty(BoundarySymbol) || text == null || !text.StartsWith(BoundarySymbol, System.StringComparison.Ordinal))
                return;
            json[NcKeyNames.ProgramBoundary] = new JsonObject { [NcKeyNames.ProgramOrInitialize] = TapeValue };
            var rest = text[BoundarySymbol.Length..].Trim();
            if (rest.Length > 0)
                CommentSyntaxs.QuoteCommentSyntax.AppendComment(json, rest);
            SoftNcUtil.SetAndTrimUnparsedText(json, null);
        }
    }
}
