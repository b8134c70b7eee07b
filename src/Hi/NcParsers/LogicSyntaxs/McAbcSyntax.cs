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
    /// Rotary axis words (A/B/C) to machine rotary positions in degrees, early in the logic so that the
    /// transforms of the block (RTCP, pivot) see the block's rotary position. A word is absolute or
    /// incremental after the positioning mode (or the axis' own position type); coded positions are
    /// left to the incremental resolution. Absolute words are kept in <see cref="AbsoluteWordKey"/> for
    /// <see cref="McAbcCyclicPathSyntax"/>.
    /// </summary>
    public class McAbcSyntax : ISituNcSyntax
    {
        /// <summary>Piece key of the absolute rotary words of the block.</summary>
        public const string AbsoluteWordKey = "McAbcWord";

        public static void Reg(XFactory factory = null)
        {
            factory ??= XFactory.Default;
            factory.Generators.TryAdd(XName, (e, _, _, _, _) => new McAbcSyntax());
        }

        public static string XName => nameof(McAbcSyntax);

        public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly) => new(XName);

        public string Name => XName;

        /// <summary>Machine coordinate section of a piece.</summary>
        internal static string McKey => StringTable.EN();

        /// <summary>The rotary axes of the machine, A/B/C when no axis configuration is given.</summary>
        internal static string[] RotaryAxes(List<INcDependency> deps)
            => deps?.OfType<IMachineAxisConfig>().FirstOrDefault() is { } config
                ? RotaryAxisUtil.GetRotaryAxes(config)
                : [StringTable.CachedText155(), StringTable.CachedText156(), StringTable.CachedText157()];

        public void Build(LazyLinkedListNode<SyntaxPiece> syntaxPieceNode, List<INcDependency> ncDependencyList, NcDiagnosticProgress ncDiagnosticProgress)
        {
            var json = syntaxPieceNode.Value.JsonObject;
            var parsing = FlagTakeUtil.Parsing(json);
            if (parsing == null) return;
            bool incremental = json[NcModeKeywords.Positioning]?[NcModeKeywords.Mode]?.GetValue<string>() == NcModeKeywords.Incremental;
            var posTypes = json[NcModeKeywords.AxisPositionType] as JsonObject;
            JsonObject words = null;
            foreach (var axis in RotaryAxes(ncDependencyList))
            {
                if (parsing[axis] == null) continue;
                string posType = posTypes?[axis]?.GetValue<string>();
                if (CodedPositionUtil.IsCodedOverride(posType)) continue;
                if (RotaryAxisUtil.ConsumeAxis(parsing, axis, syntaxPieceNode.Value, ncDiagnosticProgress) is not double value) continue;
                bool inc = posType != null ? posType == NcCycleKeywords.I : incremental;
                var mc = json[McKey] as JsonObject ?? (JsonObject)(json[McKey] = new JsonObject());
                mc[axis] = inc ? (RotaryAxisUtil.FindPreviousMcAxisDeg(syntaxPieceNode, axis) ?? 0) + value : value;
                if (!inc) (words ??= [])[axis] = value;
            }
            if (words != null) json[AbsoluteWordKey] = words;
            SoftNcUtil.PruneEmptyEntries(json);
        }
    }
}
