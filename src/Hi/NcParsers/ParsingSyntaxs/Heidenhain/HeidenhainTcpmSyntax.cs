/*
 * Recognises TCPM lines and records them in a TCPM object of the piece's nested data. A bare TCPM
 * RESET sets Reset, TCPM alone sets Active, and TCPM with anything after it keeps that tail as raw
 * Args text. The matched text is removed and the remainder stored as unparsed text; lines not
 * starting with TCPM are left alone.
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
    /// Heidenhain TCPM syntax. ParsingType is SituNcSyntax.
    /// </summary>
    public class HeidenhainTcpmSyntax : ISituNcSyntax
    {
        public const string KeyConst = "TCPM";
        public const string ResetKey = "Reset";
        public const string ArgsKey = "Args";

        public static void Reg(XFactory? factory = null)
        {
            factory ??= XFactory.Default;
            factory.Generators.TryAdd(
                XName,
                (xml, dir, rel, prog, args) => new HeidenhainTcpmSyntax()
            );
        }

        public static string XName { get; } = "HeidenhainTcpmSyntax";

        public HeidenhainTcpmSyntax() { }

        public HeidenhainTcpmSyntax(XElement src) { }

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
            if (unparsedText is null) return;

            // "TCPM RESET"
            var resetMatch = Regex.Match(unparsedText, "^\\s*TCPM\\s+RESET\\s*$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            if (resetMatch.Success)
            {
                var resetData = JsonUtil.CallJsonObjectByPath(SoftNcUtil.GetOrCreateNestedObject(pieceData), [KeyConst]);
                resetData[ResetKey] = true;
                unparsedText = unparsedText.Remove(resetMatch.Index, resetMatch.Length);
                SoftNcUtil.SetAndTrimUnparsedText(pieceData, unparsedText);
                return;
            }

            // "TCPM [args]"
            var argsMatch = Regex.Match(unparsedText, "^\\s*TCPM(\\s|$)(?<args>.*)$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            if (argsMatch.Success)
            {
                var args = JsonUtil.CallJsonObjectByPath(SoftNcUtil.GetOrCreateNestedObject(pieceData), [KeyConst]);
                string trimArgs = argsMatch.Groups["args"].Value.Trim();
                if (trimArgs.Length > 0)
                    args[ArgsKey] = trimArgs;
                else
                    args["Active"] = true;
                // The match runs to the end of the line, so after trimming the unparsed text is
                // left empty.
                unparsedText = unparsedText.Remove(argsMatch.Index, argsMatch.Length);
                SoftNcUtil.SetAndTrimUnparsedText(pieceData, unparsedText);
            }
        }
    }
}
