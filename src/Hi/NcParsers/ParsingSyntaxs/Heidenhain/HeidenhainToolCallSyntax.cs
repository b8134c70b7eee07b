/*
 * Recognises a TOOL CALL line and records its parts in a ToolCall object of the piece's nested
 * data. After the leading words it takes an optional tool type, then the DL, DR2 and DR values,
 * then a SEARCH-style argument stored as SL, removing each from the text in that order. Whatever
 * is left becomes the unparsed text for later parsers; lines without TOOL CALL are not touched.
 */
using System.Text.RegularExpressions;
using System.Text.Json.Nodes;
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
    /// Heidenhain TOOL CALL syntax. ParsingType is SituNcSyntax.
    /// </summary>
    public class HeidenhainToolCallSyntax : ISituNcSyntax
    {
        /// <summary>
        /// Both words are grabbed as one flag; without it Build leaves the piece unchanged.
        /// </summary>
        private const string LeadingKey = "TOOL CALL";

        public static void Reg(XFactory? factory = null)
        {
            factory ??= XFactory.Default;
            factory.Generators.TryAdd(
                XName,
                (xml, dir, rel, prog, args) => new HeidenhainToolCallSyntax()
            );
        }

        public static string XName { get; } = "HeidenhainToolCallSyntax";

        public HeidenhainToolCallSyntax() { }

        public HeidenhainToolCallSyntax(XElement src) { }

        public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
        {
            return new(XName);
        }

        public string Name { get; } = XName;

        public void Build(LazyLinkedListNode<SyntaxPiece> syntaxPieceNode, List<INcDependency> ncDependencyList, NcDiagnosticProgress ncDiagnosticProgress)
        {
            var syntaxPiece = syntaxPieceNode.Value;
            var pieceData = syntaxPiece.JsonObject;
            var unparsedText = pieceData[XmlInstruction.InputText]?.GetValue<string>();
            if (unparsedText is null) return;

            if (!SoftNcUtil.GrabFlag(ref unparsedText, LeadingKey)) return;

            // Created only after TOOL CALL is taken, so other lines get no ToolCall object.
            var toolCall = JsonUtil.CallJsonObjectByPath(SoftNcUtil.GetOrCreateNestedObject(pieceData), ["ToolCall"]);
            var number = Regex.Match(unparsedText, "^\\s*(\\d+)");
            if (number.Success)
            {
                SoftNcUtil.GetOrCreateNestedObject(pieceData)[App.Localization.StringTable.CachedText322()] = int.Parse(number.Groups[1].Value);
                JsonUtil.CallJsonArrayByPath(SoftNcUtil.GetOrCreateNestedObject(pieceData), [App.Localization.StringTable.CachedText306()]).Add(App.Localization.StringTable.CachedString2215());
                unparsedText = unparsedText.Remove(number.Index, number.Length);
            }

            // first parameter designates the type of tool
            if (SoftNcUtil.GrabFlag(ref unparsedText, XmlInstruction.MillingToolName))
            {
                toolCall["ToolType"] = XmlInstruction.MillingToolName;
            }
            else if (SoftNcUtil.GrabFlag(ref unparsedText, XmlInstruction.TurningToolName))
            {
                toolCall["ToolType"] = XmlInstruction.TurningToolName;
            }
            else if (SoftNcUtil.GrabFlag(ref unparsedText, XmlInstruction.DrillingToolName))
            {
                toolCall["ToolType"] = XmlInstruction.DrillingToolName;
            }

            // tag values
            foreach (var g in NcSyntaxUtil.GrabTagValue(ref unparsedText, ["DL", "DR2", "DR"], XmlInstruction.Degree, false))
            {
                toolCall[g.Tag] = g.Value;
            }
            // Runs after the tag values, so those are already removed when the SEARCH argument is
            // looked for.
            ParseSlCallArgs(ref unparsedText, toolCall);

            SoftNcUtil.SetAndTrimUnparsedText(pieceData, unparsedText);
        }

        /// <summary> Parses the SEARCH argument of TOOL CALL, 
        /// first in the slash-prefixed form, then in the unprefixed form.
        /// </summary>
        private static void ParseSlCallArgs(ref string unparsedText, JsonObject toolCall)
        {
            // slash-prefixed form "/SEARCH :HA :ZOFFS"
            var match = Regex.Match(unparsedText, "^\\s*/SE[a-zA-Z]*\\s+(<?:HA|ZOFFS)>?");
            if (match.Success)
            {
                // Only the first capture is stored, but the whole match, prefix included, is cut
                // from the text.
                toolCall["SL"] = match.Groups[1].Value;
                unparsedText = unparsedText.Remove(match.Index, match.Length);
                return;
            }

            // unprefixed form "SEARCH :HA :ZOFFS"
            match = Regex.Match(unparsedText, "SE[a-zA-Z]*\\s+(<?:HA|ZOFFS)>?");
            if (match.Success)
            {
                toolCall["SL"] = match.Groups[1].Value;
                unparsedText = unparsedText.Remove(match.Index, match.Length);
            }
        }
    }
}
