/*
 * Sets the path-smoothing state of each piece from G05.1 Q_ or G05 P_ in the block's parsing
 * section. A found call is removed, and the piece gets a section holding an enabled flag, the code
 * and the level. A piece without a call copies the previous piece's section. At a program-end
 * reset edge, or when no previous section exists, the piece gets a disabled section.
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
    /// Path smoothing of ISO controls: G05.1 Q_ (AI contour control, Q0 off) and G05 P_ (high-speed
    /// machining, P0 off). The state (<see cref="Keywords.IFanucPathSmoothingDef"/>: on, term, level)
    /// carries on from piece to piece and is off at the start and after a program end.
    /// </summary>
    public class FanucPathSmoothingSyntax : ISituNcSyntax
    {
        /// <summary>
        /// These codes are looked up as keys of the parsing section, G05.1 before G05.
        /// </summary>
        public const string G05p1Code = "G05.1";
        public const string G05Code = "G05";
        /// <summary>
        /// The key that stores the numeric level beside the enabled flag.
        /// </summary>
        public const string LevelKey = "Level";

        public static void Reg(XFactory factory = null)
        {
            factory ??= XFactory.Default;
            factory.Generators.TryAdd(XName, (e, _, _, _, _) => new FanucPathSmoothingSyntax());
        }

        public static string XName => nameof(FanucPathSmoothingSyntax);

        public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly) => new(XName);

        public string Name => XName;

        public void Build(LazyLinkedListNode<SyntaxPiece> syntaxPieceNode, List<INcDependency> ncDependencyList, NcDiagnosticProgress ncDiagnosticProgress)
        {
            var json = syntaxPieceNode.Value.JsonObject;
            var parsing = FlagTakeUtil.Parsing(json);
            // The first code present wins and the method returns, so in a block that has both, G05
            // is left in the parsing section.
            foreach (var (code, param) in new[] { (G05p1Code, "Q"), (G05Code, "P") })
            {
                if (parsing?[code] is not JsonObject call) continue;
                // A missing parameter gives level 0 and so disables smoothing: G05.1 Q1 enables at
                // level 1, while G05 P0 or a bare G05 disables.
                int level = SoftNcUtil.GetParsedInt(call, param, syntaxPieceNode.Value, ncDiagnosticProgress) ?? 0;
                // The call is removed and empty entries pruned before the state is written, so no
                // empty parsing section remains.
                parsing.Remove(code);
                SoftNcUtil.PruneEmptyEntries(json);
                json[StringTable.PathSmoothingKey()] = new JsonObject
                {
                    [StringTable.EnabledKey()] = level != 0,
                    [StringTable.GetString447()] = code,
                    [LevelKey] = level,
                };
                return;
            }
            // The section is cloned because a JSON node can belong to only one parent. The first
            // piece and a reset edge both fall to the disabled branch.
            if (!ProgramEndSyntax.IsResetEdge(syntaxPieceNode) && syntaxPieceNode.Previous?.Value.JsonObject[StringTable.PathSmoothingKey()] is JsonObject prev)
                json[StringTable.PathSmoothingKey()] = prev.DeepClone();
            else
                json[StringTable.PathSmoothingKey()] = new JsonObject { [StringTable.EnabledKey()] = false };
        }
    }
}
