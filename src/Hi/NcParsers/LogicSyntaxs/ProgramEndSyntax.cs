using System.Text.Json.Nodes;
using System.Xml.Linq;
using App.Localization;
using Hi.Common.Collections;
using Hi.Common.XmlUtils;
using Hi.NcParsers.Dependencys;
using Hi.NcParsers.Syntaxs;

namespace Hi.NcParsers.LogicSyntaxs
{
    /// <summary>
    /// Program end (M30/M02): the code is taken from the block's flags and recorded under
    /// <see cref="ProgramEndKey"/>. The piece after an end is a reset edge (<see cref="IsResetEdge"/>), where
    /// modal states start again from their defaults.
    /// </summary>
    public class ProgramEndSyntax : ISituNcSyntax
    {
        /// <summary>Section key of the program end.</summary>
        public const string ProgramEndKey = "ProgramEnd";

        public static void Reg(XFactory factory = null)
        {
            factory ??= XFactory.Default;
            factory.Generators.TryAdd(XName, (e, _, _, _, _) => new ProgramEndSyntax(e));
        }

        public static string XName => nameof(ProgramEndSyntax);

        public List<string> SupportedCodes { get; set; } = [FlagTakeUtil.M("30"), FlagTakeUtil.M("02")];

        public ProgramEndSyntax() { }

        public ProgramEndSyntax(XElement src) { SupportedCodes = FlagTakeUtil.ReadCodes(src, nameof(SupportedCodes), SupportedCodes); }

        public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
            => new(XName, FlagTakeUtil.CodesXml(nameof(SupportedCodes), SupportedCodes));

        public string Name => XName;

        public void Build(LazyLinkedListNode<SyntaxPiece> syntaxPieceNode, List<INcDependency> ncDependencyList, NcDiagnosticProgress ncDiagnosticProgress)
        {
            var json = syntaxPieceNode.Value.JsonObject;
            var code = FlagTakeUtil.TakeLast(json, SupportedCodes);
            if (code != null)
                json[ProgramEndKey] = new JsonObject { [StringTable.GetString447()] = code };
        }

        /// <summary>Whether the piece directly follows a program end.</summary>
        public static bool IsResetEdge(LazyLinkedListNode<SyntaxPiece> node)
            => node?.Previous?.Value.JsonObject?[ProgramEndKey] is JsonObject;
    }
}
