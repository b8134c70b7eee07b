using System.Text.Json.Nodes;
using System.Xml.Linq;
using App.Localization;
using Hi.Common.Collections;
using Hi.Common.XmlUtils;
using Hi.NcParsers.Dependencys;
using Hi.NcParsers.Keywords;
using Hi.NcParsers.Syntaxs;

namespace Hi.NcParsers.LogicSyntaxs
{
    /// <summary>
    /// Feedrate (F word) and its term (G94 per minute / G95 per revolution). Every piece that has a
    /// feedrate records it in the <see cref="Feedrate"/> section: the F of the block (stated), otherwise
    /// the feedrate of the previous piece (not stated). A program end drops the feedrate.
    /// </summary>
    public class FeedrateSyntax : ISituNcSyntax
    {
        public static void Reg(XFactory factory = null)
        {
            factory ??= XFactory.Default;
            factory.Generators.TryAdd(XName, (e, _, _, _, _) => new FeedrateSyntax(e));
        }

        public static string XName => nameof(FeedrateSyntax);

        public List<string> PerMinuteCodes { get; set; } = [FlagTakeUtil.G("94")];
        public List<string> PerRevolutionCodes { get; set; } = [FlagTakeUtil.G("95")];

        public FeedrateSyntax() { }

        public FeedrateSyntax(XElement src)
        {
            PerMinuteCodes = FlagTakeUtil.ReadCodes(src, nameof(PerMinuteCodes), PerMinuteCodes);
            PerRevolutionCodes = FlagTakeUtil.ReadCodes(src, nameof(PerRevolutionCodes), PerRevolutionCodes);
        }

        public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
            => new(XName, FlagTakeUtil.CodesXml(nameof(PerMinuteCodes), PerMinuteCodes), FlagTakeUtil.CodesXml(nameof(PerRevolutionCodes), PerRevolutionCodes));

        public string Name => XName;

        public void Build(LazyLinkedListNode<SyntaxPiece> syntaxPieceNode, List<INcDependency> ncDependencyList, NcDiagnosticProgress ncDiagnosticProgress)
        {
            var json = syntaxPieceNode.Value.JsonObject;
            var parsing = FlagTakeUtil.Parsing(json);
            double? f = SoftNcUtil.GetParsedDouble(parsing, StringTable.CachedText321(), syntaxPieceNode.Value, ncDiagnosticProgress);
            if (parsing?[StringTable.CachedText321()] != null)
            {
                parsing.Remove(StringTable.CachedText321());
                SoftNcUtil.PruneEmptyEntries(json);
            }
            var code = FlagTakeUtil.TakeLast(json, [.. PerMinuteCodes, .. PerRevolutionCodes]);
            var prev = ProgramEndSyntax.IsResetEdge(syntaxPieceNode) ? null : syntaxPieceNode.Previous?.Value.JsonObject[Feedrate.Key] as JsonObject;
            string term = code == null
                ? prev?[Feedrate.TermKey]?.GetValue<string>() ?? Feedrate.PerMinuteTerm
                : PerRevolutionCodes.Contains(code, StringComparer.OrdinalIgnoreCase) ? Feedrate.PerRevolutionTerm : Feedrate.PerMinuteTerm;
            double? value = f ?? SoftNcUtil.GetMachineStateDouble(prev, Feedrate.ValueKey);
            if (value is double v)
                Feedrate.Set(json, v, term, f.HasValue);
        }

        /// <summary>Sets the feedrate that a canned cycle states (or carries) on its block.</summary>
        public static void ApplyFromCycle(JsonObject blockObject, double value, string numerator, bool isStated)
            => Feedrate.Set(blockObject, value, numerator ?? Feedrate.PerMinuteTerm, isStated);
    }
}
