/*
 * Handles the STOPRE flag in a block's codeGroup. It removes the flag, prunes emptied entries,
 * adds a stopInfo object recording STOPRE as its source, and reports an unsupported message.
 * Blocks without codeGroup or without the flag are left unchanged.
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
    public class SiemensStopreSyntax : ISituNcSyntax {

        public static void Reg(XFactory factory = null) {
            factory ??= XFactory.Default;
            factory.Generators.TryAdd(XName, (d, _s, _p, _g, _r) => new SiemensStopreSyntax());
        }
        public static string XName => ncCodeXmlRes.SiemensStopreSyntax;
        public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly) {
            var src = new XElement(XName);
            return src;
        }
        public SiemensStopreSyntax() {
        }
        public SiemensStopreSyntax(XElement src) {
        }

        public string Name => XName;

        public void Build(LazyLinkedListNode<SyntaxPiece> syntaxPieceNode, List<INcDependency> ncDependencyList, NcDiagnosticProgress ncDiagnosticProgress) {
            var jsonObject = syntaxPieceNode.Value.JsonObject;
            var g42CodeGroup = jsonObject[SyntaxPiece.xml_codeGroup]?.AsObject();
            if (g42CodeGroup == null) return;

            // Check STOPRE flag
            if (!SoftNcUtil.HasFlagInArray(g42CodeGroup, ncCodeXmlRes.STOPRE)) return;

            SoftNcUtil.RemoveFlagFromArray(g42CodeGroup, ncCodeXmlRes.STOPRE);
            // Pruning runs before stopInfo is written, so the new object is not part of what gets
            // pruned.
            SoftNcUtil.PruneEmptyEntries(jsonObject);

            jsonObject[SyntaxPiece.xml_stopInfo] = new JsonObject {
                [SyntaxPiece.xml_source] = ncCodeXmlRes.STOPRE,
            };
            // The block keeps its stopInfo marker even though the command is reported as
            // unsupported.
            ncDiagnosticProgress?.UnsupportedMessage(syntaxPieceNode.Value, ncCodeXmlRes._1021, ncCodeXmlRes._7004);
        }
    }
}
