/*
 * Strips tilde marks from a line's input text and stores the result as unparsed text, leaving
 * lines without a tilde untouched. A tilde is removed unless two more tildes follow it, so in a
 * run of three only the first survives.
 */
using System.Text.RegularExpressions;
using System.Xml.Linq;

using Hi.Common;
using Hi.Common.Collections;
using Hi.Common.Messages;
using Hi.Common.XmlUtils;
using Hi.NcParsers.Dependencys;
using Hi.NcParsers.Syntaxs;

namespace Hi.NcParsers.ParsingSyntaxs.Heidenhain
{
    /// <summary>
    /// Heidenhain tilde trim syntax. ParsingType is SituNcSyntax.
    /// Removes the tilde (~) marks from the input text.
    /// </summary>
    public class HeidenhainTildeTrimSyntax : ISituNcSyntax
    {
        public static void Reg(XFactory? factory = null)
        {
            factory ??= XFactory.Default;
            factory.Generators.TryAdd(
                XName,
                (xml, dir, rel, prog, args) => new HeidenhainTildeTrimSyntax()
            );
        }

        public static string XName { get; } = "HeidenhainTildeTrimSyntax";

        public HeidenhainTildeTrimSyntax() { }

        public HeidenhainTildeTrimSyntax(XElement src) { }

        public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
        {
            return new(XName);
        }

        public string Name => XName;

        public void Build(LazyLinkedListNode<SyntaxPiece> syntaxPieceNode, List<INcDependency> ncDependencyList, NcDiagnosticProgress ncDiagnosticProgress)
        {
            var syntaxPiece = syntaxPieceNode.Value;
            var pieceData = syntaxPiece.JsonObject;
            var unparsedText = pieceData[XmlInstruction.InputText]?.GetValue<string>();
            if (unparsedText is null || unparsedText.IndexOf('~') < 0) return;

            // Example: "L X+10 ~" becomes "L X+10 " before the trim, and "~~~" becomes "~", since
            // only the first tilde has two more after it.
            string result = _tildeLayerRemoveRegEx.Replace(unparsedText, string.Empty);
            // Unparsed text is written only when a tilde was removed.
            if (result != unparsedText)
                SoftNcUtil.SetAndTrimUnparsedText(pieceData, result);
        }

        // `~` not followed by the `~~` double-tilde sequence
        private static readonly Regex _tildeLayerRemoveRegEx = new("""
            \~(?!\~\~)
            """, RegexOptions.Multiline | RegexOptions.Compiled);
    }
}
