/*
 * Records the positioning mode on every piece, so that later steps can read it from that piece
 * alone. Build takes the last absolute or incremental code of the block and stores the mode
 * together with the code. With no code, it copies the previous piece's state; at the first piece
 * or just after a program end, it stores absolute without a code.
 */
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
    /// Positioning mode (G90 absolute / G91 incremental). Every piece records the mode in force under
    /// <see cref="NcModeKeywords.Positioning"/>: the last mode code of the block, otherwise the mode of
    /// the previous piece, absolute at the start and after a program end.
    /// </summary>
    public class PositioningSyntax : ISituNcSyntax
    {
        /// <summary>Mode value of absolute positioning (<see cref="NcModeKeywords.Incremental"/> is the other).</summary>
        public const string Absolute = "Absolute";

        public static void Reg(XFactory factory = null)
        {
            factory ??= XFactory.Default;
            factory.Generators.TryAdd(XName, (e, _, _, _, _) => new PositioningSyntax(e));
        }

        public static string XName => nameof(PositioningSyntax);

        /// <summary>
        /// Each access returns a new instance, so changes to its lists do not carry over.
        /// </summary>
        public static PositioningSyntax Default => new();

        public List<string> AbsoluteCodes { get; set; } = [FlagTakeUtil.G("90")];
        public List<string> IncrementalCodes { get; set; } = [FlagTakeUtil.G("91")];

        public PositioningSyntax() { }

        public PositioningSyntax(XElement src)
        {
            AbsoluteCodes = FlagTakeUtil.ReadCodes(src, nameof(AbsoluteCodes), AbsoluteCodes);
            IncrementalCodes = FlagTakeUtil.ReadCodes(src, nameof(IncrementalCodes), IncrementalCodes);
        }

        public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
            => new(XName, FlagTakeUtil.CodesXml(nameof(AbsoluteCodes), AbsoluteCodes), FlagTakeUtil.CodesXml(nameof(IncrementalCodes), IncrementalCodes));

        public string Name => XName;

        public void Build(LazyLinkedListNode<SyntaxPiece> syntaxPieceNode, List<INcDependency> ncDependencyList, NcDiagnosticProgress ncDiagnosticProgress)
        {
            var json = syntaxPieceNode.Value.JsonObject;
            // Both lists are searched together, so a block giving G90 and then G91 ends up
            // incremental.
            var code = FlagTakeUtil.TakeLast(json, AbsoluteCodes.Concat(IncrementalCodes).ToList());
            JsonObject state;
            // A code found in the incremental list maps to incremental, and any other found code
            // maps to absolute, ignoring case. A code listed in both lists counts as incremental.
            // The copied state is deep-cloned because a node can belong to only one parent.
            if (code != null)
                state = new JsonObject
                {
                    [NcModeKeywords.Mode] = IncrementalCodes.Contains(code, StringComparer.OrdinalIgnoreCase) ? NcModeKeywords.Incremental : Absolute,
                    [StringTable.GetString447()] = code,
                };
            else if (!ProgramEndSyntax.IsResetEdge(syntaxPieceNode) && syntaxPieceNode.Previous?.Value.JsonObject[NcModeKeywords.Positioning] is JsonObject prev)
                state = (JsonObject)prev.DeepClone();
            else
                state = new JsonObject { [NcModeKeywords.Mode] = Absolute };
            // The state is written on every path, so each built piece carries a mode for the next
            // one to copy.
            json[NcModeKeywords.Positioning] = state;
        }
    }
}
