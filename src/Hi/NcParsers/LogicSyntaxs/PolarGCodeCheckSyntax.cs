/*
 * Warns about G codes given while polar interpolation is on and not in the allowed list; the block
 * is left unchanged. The polar state is read from the previous piece through
 * PolarInterpolationSyntax.IsActive. The flags are read from the block's parsing section.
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
    /// In polar coordinate interpolation only some G codes may be given; a block that gives another
    /// one gets a validation warning. The block itself is not changed.
    /// </summary>
    public class PolarGCodeCheckSyntax : ISituNcSyntax
    {
        public static void Reg(XFactory factory = null)
        {
            factory ??= XFactory.Default;
            factory.Generators.TryAdd(XName, (e, _, _, _, _) => new PolarGCodeCheckSyntax(e));
        }

        public static string XName => nameof(PolarGCodeCheckSyntax);

        /// <summary>Prefix of the codes that are checked.</summary>
        public string CodePrefix { get; set; } = StringTable.CachedText314();

        /// <summary>Codes allowed while polar interpolation is on.</summary>
        public List<string> AllowedCodes { get; set; } =
        [.. new[] { "00", "01", "02", "03", "04", "40", "41", "42", "65", "66", "67", "90", "91", "94", "95", "98", "99", "12.1", "13.1" }.Select(FlagTakeUtil.G)];

        public PolarGCodeCheckSyntax() { }

        /// <summary>
        /// Only AllowedCodes is read from XML, with the default list passed in. CodePrefix keeps
        /// its default.
        /// </summary>
        public PolarGCodeCheckSyntax(XElement src) { AllowedCodes = FlagTakeUtil.ReadCodes(src, nameof(AllowedCodes), AllowedCodes); }

        public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
            => new(XName, FlagTakeUtil.CodesXml(nameof(AllowedCodes), AllowedCodes));

        public string Name => XName;

        public void Build(LazyLinkedListNode<SyntaxPiece> syntaxPieceNode, List<INcDependency> ncDependencyList, NcDiagnosticProgress ncDiagnosticProgress)
        {
            var json = syntaxPieceNode.Value.JsonObject;
            // Reading the previous piece means the block that switches polar mode on is not
            // checked. The block that switches it off is checked, and its code is in the allowed
            // list.
            if (!PolarInterpolationSyntax.IsActive(syntaxPieceNode.Previous?.Value.JsonObject)) return;
            // A block without a flag array has nothing to check.
            if (FlagTakeUtil.Parsing(json)?[StringTable.CachedText306()] is not JsonArray flags) return;
            foreach (var node in flags)
            {
                // Entries that are not strings are skipped rather than reported.
                if (node is not JsonValue v || !v.TryGetValue(out string flag)) continue;
                // Flags without the prefix are ignored. Both tests ignore case. Each disallowed
                // flag gets its own warning, so a flag given twice warns twice.
                if (!flag.StartsWith(CodePrefix, StringComparison.OrdinalIgnoreCase) || AllowedCodes.Contains(flag, StringComparer.OrdinalIgnoreCase)) continue;
                ncDiagnosticProgress?.ValidationWarningFmt(syntaxPieceNode.Value, XName, $"{flag} cannot be given in polar coordinate interpolation.");
            }
        }
    }
}
