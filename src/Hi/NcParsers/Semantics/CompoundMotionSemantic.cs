/*
 * Registers a semantic with an XFactory under the compound-motion key and serializes it as an
 * empty element of that name. Resolve reads the compound-motion array from a syntax piece, takes
 * the first configuration of each needed type from the dependencies, finds the starting machine
 * position, and hands everything to MotionActBuilder.Build.
 */
using App.Motion;
using Hi.Common;
using Hi.Common.Collections;
using Hi.Common.Messages;
using Hi.Common.XmlUtils;
using Hi.Geom;
using Hi.NcParsers.Dependencys;
using Hi.NcParsers.LogicSyntaxs;
using Hi.NcParsers.Syntaxs;
using DrameLio;
using DrameLio.Acts;
using DrameLio.Xyzabc;
using System.Text.Json.Nodes;
using System.Xml.Linq;

namespace Hi.NcParsers.Semantics
{
    public class CompoundMotionSemantic
        : INcSemantic, IMakeXmlSource
    {
        public static void Reg(XFactory? factory = null)
        {
            factory ??= XFactory.Default;
            // TryAdd keeps any generator already registered under this name.
            factory.Generators.TryAdd(XName, static (d, e, f, g, h) => new CompoundMotionSemantic());
        }
        public static string XName => SyntaxQuery.CompoundMotionSyntaxQuery.KeysFlat[0];

        public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
        {
            return new XElement(XName);
        }
        public string DisplayName => XName;

        public IEnumerable<IAct> Resolve(
            LazyLinkedListNode<SyntaxPiece> syntaxPieceNode,
            List<INcDependency> dependencyList,
            NcDiagnosticProgress ncDiagnosticProgress)
        {
            // A piece without the compound-motion object or its array yields no acts.
            if (syntaxPieceNode.Value.JsonObject[XName]?.AsObject() is not { } jo ||
                jo[SyntaxQuery.KCompoundMotionKeys[0]] as JsonArray is not { } ja)
                yield break;

            // Each configuration is the first of its type, or null if none is present.
            var rapidFeedrateConfig = dependencyList.OfType<IRapidFeedrateConfig>().FirstOrDefault();
            var machineAxisConfig = dependencyList.OfType<IMachineAxisConfig>().FirstOrDefault();
            var machineKinematics = dependencyList.OfType<IMachineKinematics>().FirstOrDefault();

            // The start is the previous position found before this piece, falling back to the home
            // position with a NaN normal; with neither, nothing is emitted.
            var previousMc = ProgramXyzUtil.FindPreviousMcXyzabc(syntaxPieceNode, machineAxisConfig)
                ?? (dependencyList.OfType<IHomeMcConfig>().FirstOrDefault()?.HomeMcXyz is { } home
                    ? new dvec3d_t(home, vec3d_t.NaN)
                    : null);
            if (previousMc == null)
                yield break;

            foreach (var act in MotionActBuilder.Build(
                ja, syntaxPieceNode, previousMc.Value, rapidFeedrateConfig,
                ncDiagnosticProgress, machineAxisConfig, machineKinematics))
                yield return act;
        }
    }
}
