using System.Xml.Linq;
using Hi.Common.Collections;
using Hi.Common.XmlUtils;
using Hi.NcParsers.Dependencys;
using Hi.NcParsers.Syntaxs;

namespace Hi.NcParsers.LogicSyntaxs
{
    /// <summary>
    /// Pivot transformation of ISO blocks: with a tilted working plane (G68.2) or a dynamic chain
    /// (RTCP) in force, the pivot entry is composed for the block's rotary position; the program point
    /// of a machine-first block is then completed from its machine position.
    /// </summary>
    public class PivotTransformationSyntax : ISituNcSyntax
    {
        public static void Reg(XFactory factory = null)
        {
            factory ??= XFactory.Default;
            factory.Generators.TryAdd(XName, (e, _, _, _, _) => new PivotTransformationSyntax());
        }

        public static string XName => nameof(PivotTransformationSyntax);

        public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly) => new(XName);

        public string Name => XName;

        public void Build(LazyLinkedListNode<SyntaxPiece> syntaxPieceNode, List<INcDependency> ncDependencyList, NcDiagnosticProgress ncDiagnosticProgress)
        {
            var json = syntaxPieceNode.Value.JsonObject;
            var mode = TiltTransformUtil.GetCurrentMode(json);
            if ((mode != null && mode != TiltTransformUtil.ModeNone && !TiltTransformUtil.IsPlainGeometryFrame(mode))
                || TransformationUtil.HasDynamicEntry(json))
                PivotTransformUtil.ComposePivotEntry(syntaxPieceNode, json, ncDependencyList);
            ProgramXyzUtil.CompleteMcFirstProgramXyz(syntaxPieceNode);
        }
    }
}
