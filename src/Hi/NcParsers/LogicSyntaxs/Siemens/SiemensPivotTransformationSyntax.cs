/*
 * Decides for each block whether a pivot entry must be composed from tilt, frame or dynamic
 * transformation data, and composes it when needed. It then completes the McFirstProgram XYZ on
 * the same node, whether or not the pivot step ran.
 */
using System.Collections.Generic;
using System.Xml.Linq;
using Hi.Common.XmlUtils;
using Hi.Common.Messages;
using Hi.Common.Collections;
using Hi.Geom;
using Hi.NcParsers;
using Hi.NcParsers.Syntaxs;
using Hi.NcParsers.Dependencys;
using System.Text.Json.Nodes;

namespace Hi.NcParsers.LogicSyntaxs.Siemens
{
    public class SiemensPivotTransformationSyntax : ISituNcSyntax {

        public static void Reg(XFactory factory = null) {
            factory ??= XFactory.Default;
            factory.Generators.TryAdd(XName, (d, _s, _p, _g, _r) => new SiemensPivotTransformationSyntax());
        }
        public static string XName => ncCodeXmlRes.SiemensPivotTransformationSyntax;
        public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly) {
            var src = new XElement(XName);
            return src;
        }
        public SiemensPivotTransformationSyntax() {
        }
        public SiemensPivotTransformationSyntax(XElement src) {
        }

        public string Name => XName;

        public void Build(LazyLinkedListNode<SyntaxPiece> syntaxPieceNode, List<INcDependency> ncDependencyList, NcDiagnosticProgress ncDiagnosticProgress) {
            var jsonObject = syntaxPieceNode.Value.JsonObject;

            if (ShouldComposePivot(jsonObject)) {
                // Step 1: Compose pivot entry
                PivotTransformUtil.ComposePivotEntry(syntaxPieceNode, jsonObject, ncDependencyList);
            }

            // Step 2: Complete McFirstProgram XYZ
            ProgramXyzUtil.CompleteMcFirstProgramXyz(syntaxPieceNode);
        }

        /// <summary>
        /// True in any of three cases, checked in order: a current tilt mode that is neither
        /// AFP_G40 nor a plain geometry frame; an lS object whose source is frame; or a dynamic
        /// transformation entry. A block in mode AFP_G40 with neither of the others gets no pivot
        /// entry.
        /// </summary>
        private static bool ShouldComposePivot(JsonObject jsonObjectA) {
            var currentModeA = TiltTransformUtil.GetCurrentMode(jsonObjectA);
            if (currentModeA != null
                && currentModeA != ncCodeXmlRes.AFP_G40
                && !TiltTransformUtil.IsPlainGeometryFrame(currentModeA)) {
                return true;
            }

            var updateA = jsonObjectA[SyntaxPiece.xml_lS]?.AsObject();
            var updateSourceA = updateA?[SyntaxPiece.xml_source]?.GetValue<string>();
            if (updateSourceA == SyntaxPiece.xml_frame) {
                return true;
            }

            return TransformationUtil.HasDynamicEntry(jsonObjectA);
        }
    }
}
