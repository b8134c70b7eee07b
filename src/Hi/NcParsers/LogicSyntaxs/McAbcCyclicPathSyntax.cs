using System.Text.Json.Nodes;
using System.Xml.Linq;
using Hi.Common;
using Hi.Common.Collections;
using Hi.Common.XmlUtils;
using Hi.NcParsers.Dependencys;
using Hi.NcParsers.Syntaxs;

namespace Hi.NcParsers.LogicSyntaxs
{
    /// <summary>
    /// Path of absolute words on modular (roll-over) rotary axes: the word is a displayed angle in
    /// [0, 360), and the machine turns from its continuous position by the shortest way or by the
    /// displayed difference (<see cref="IRotaryAbsoluteWordConfig"/>; shortest by default), a half turn
    /// going positive or to the programmed side (<see cref="IRotaryHalfTurnTieConfig"/>). The machine
    /// rotary position becomes the continuous target.
    /// </summary>
    public class McAbcCyclicPathSyntax : ISituNcSyntax
    {
        public static void Reg(XFactory factory = null)
        {
            factory ??= XFactory.Default;
            factory.Generators.TryAdd(XName, (e, _, _, _, _) => new McAbcCyclicPathSyntax());
        }

        public static string XName => nameof(McAbcCyclicPathSyntax);

        public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly) => new(XName);

        public string Name => XName;

        public void Build(LazyLinkedListNode<SyntaxPiece> syntaxPieceNode, List<INcDependency> ncDependencyList, NcDiagnosticProgress ncDiagnosticProgress)
        {
            var json = syntaxPieceNode.Value.JsonObject;
            if (json[McAbcSyntax.AbsoluteWordKey] is not JsonObject words) return;
            json.Remove(McAbcSyntax.AbsoluteWordKey);
            var axisConfig = ncDependencyList?.OfType<IMachineAxisConfig>().FirstOrDefault();
            var wordConfig = ncDependencyList?.OfType<IRotaryAbsoluteWordConfig>().FirstOrDefault();
            var tieConfig = ncDependencyList?.OfType<IRotaryHalfTurnTieConfig>().FirstOrDefault();
            if (axisConfig == null || json[McAbcSyntax.McKey] is not JsonObject mc) return;
            foreach (var (axis, node) in words)
            {
                if (!axisConfig.IsModularRotary(axis) || node.GetDouble() is not double word) continue;
                double prev = RotaryAxisUtil.FindPreviousMcAxisDeg(syntaxPieceNode, axis) ?? 0;
                if (wordConfig?.ConvertsOutOfRangeAbsoluteWord(axis) ?? true)
                    word = RotaryReadoutUtil.Displayed_deg(word);
                double raw = word - RotaryReadoutUtil.Displayed_deg(prev);
                double delta = raw;
                if ((wordConfig?.PlainWordPath(axis) ?? RotaryAbsoluteWordPath.Shortest) == RotaryAbsoluteWordPath.Shortest)
                {
                    delta = raw - 360.0 * Math.Round(raw / 360.0);
                    if (Math.Abs(Math.Abs(delta) - 180.0) < RotaryReadoutUtil.SnapEps_deg)
                        delta = (tieConfig?.HalfTurnTie(axis) ?? RotaryHalfTurnTie.Positive) == RotaryHalfTurnTie.Positive || raw >= 0 ? 180.0 : -180.0;
                }
                mc[axis] = prev + delta;
            }
        }
    }
}
