/*
 * Recognises a whole line of the form BEGIN PGM, a name, then MM or INCH with an optional UNIT,
 * and records the program name and unit text under the piece's Data object. A line that does not
 * match in full is left untouched, so other parsers still see it.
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
    /// Heidenhain BEGIN PGM syntax. ParsingType is SituNcSyntax.
    /// </summary>
    public class HeidenhainProgramSyntax : ISituNcSyntax
    {
        public static void Reg(XFactory? factory = null)
        {
            factory ??= XFactory.Default;
            factory.Generators.TryAdd(
                XName,
                (xml, dir, rel, prog, args) => new HeidenhainProgramSyntax()
            );
        }

        public static string XName { get; } = "HeidenhainProgramSyntax";

        public HeidenhainProgramSyntax() { }

        public HeidenhainProgramSyntax(XElement src) { }

        public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
        {
            return new(XName);
        }

        public string Name { get; } = XName;

        public void Build(LazyLinkedListNode<SyntaxPiece> syntaxPieceNode, List<INcDependency> ncDependencyList, NcDiagnosticProgress ncDiagnosticProgress)
        {
            var syntaxPiece = syntaxPieceNode.Value;
            var pieceData = syntaxPiece.JsonObject;
            var inputText = pieceData[XmlInstruction.InputText]?.GetValue<string>();
            if (inputText is null) return;

            // BEGIN PGM program unit MM / INCH
            var beginMatch = Regex.Match(inputText, "^BEGIN\\s+PGM\\s+(.+?)\\s+((?:UNIT\\s+)?(MM|INCH))\\s*$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            if (!beginMatch.Success) return;

            var programData = JsonUtil.CallJsonObjectByPath(SoftNcUtil.GetOrCreateNestedObject(pieceData), [SyntaxInstruction.Data]);
            // The name is stored upper-cased, so "part1" becomes "PART1".
            programData["ProgramName"] = beginMatch.Groups[1].Value.ToUpperInvariant();
            programData["CmdArg"] = beginMatch.Groups[2].Value;
            programData["Dimension"] = beginMatch.Groups[3].Value.ToUpperInvariant();
            // Because the match spans the whole line, this leaves empty text.
            inputText = inputText.Replace(beginMatch.Value, string.Empty);
            SoftNcUtil.SetAndTrimUnparsedText(pieceData, inputText);
        }
    }
}
