/*
 * Adjusts the Normal part of a piece's machine XYZABC vector against the same values of the
 * nearest earlier claim, passing each component through MathUtil.Cycle with a 2π window centred on
 * the earlier value; it holds no state, so its XML form is an empty element.
 */
using System.Xml.Linq;
using Hi.Common;
using Hi.Common.Collections;
using Hi.Common.XmlUtils;
using Hi.Geom;
using Hi.NcParsers.Claims;

namespace Hi.NcParsers.Semantics {
    public class McAbcCyclicPathSemantic : INcSemantic, IToXElement {
        /// <summary>
        /// Registers a factory under XName so that an XML element with this name yields a new
        /// instance.
        /// </summary>
        static McAbcCyclicPathSemantic() {
            XFactory.Regs.Add(XName, (element, folderPath, filePath, param) => new McAbcCyclicPathSemantic());
        }

        public static string XName { get; } = "McAbcCyclicPathSemantic";

        public XElement ToXElement() {
            return new XElement(XName);
        }

        public string DisplayName { get; } = "McAbcCyclicPath";

        public void Build(LazyLinkedListNode<SemanticPiece> semanticPieceNode) {
            // The first IMcXyzabcClaim met through EnumerateBack from Previous; when there is
            // none, the vector is left unchanged.
            var frontClaim = semanticPieceNode.Previous.EnumerateBack().SelectMany(n => n.Value.ClaimList.OfType<IMcXyzabcClaim>()).FirstOrDefault();
            var selfClaim = semanticPieceNode.Value.ClaimList.OfType<IMcXyzabcClaim>().FirstOrDefault();
            if(selfClaim == null) {
                return;
            }
            DVec3d selfMcXyzabc = selfClaim.GetMcXyzabc();
            DVec3d frontMcXyzabc = frontClaim != null ? frontClaim.GetMcXyzabc() : null;
            if(frontMcXyzabc != null) {
                // Component i gets the bounds front − π and front + π; for example, an earlier
                // value of 0.5 gives about −2.64 and 3.64.
                selfMcXyzabc.Normal.Set(i => MathUtil.Cycle(selfMcXyzabc.Normal.At(i), frontMcXyzabc.Normal.At(i) - Math.PI, frontMcXyzabc.Normal.At(i) + Math.PI));
            }
        }
    }
}
