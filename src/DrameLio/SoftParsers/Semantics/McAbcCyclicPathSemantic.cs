/*
 * A semantic that registers a factory under XName with XFactory once its static constructor runs.
 * Build finds the nearest earlier claim piece holding an IMcXyzabcClaim. It then cycles each
 * Normal component of the current piece's value into a range within π of the previous value's
 * matching component.
 */
using Hi.Common.XmlUtils;
using Hi.Geom;
using DrameLio.SoftParsers.ClaimBased;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace DrameLio.SoftParsers.Semantics
{
    public class McAbcCyclicPathSemantic : INcSemantic
    {
        /// <summary>
        /// Registration happens only when the type is first used, so XFactory can create this
        /// semantic from XName only after that.
        /// </summary>
        static McAbcCyclicPathSemantic()
        {
            XFactory.Regs.Add(XName, (x, id, name, args) => new McAbcCyclicPathSemantic());
        }

        public static string XName => Reg.McAbcCyclicPathSemantic.McAbcCyclicPathSemanticXName;
        public XElement ToXElement()
        {
            return new(XName);
        }

        public string DisplayName => Reg.McAbcCyclicPathSemantic.McAbcCyclicPathSemanticDisplayName;

        public void Build(LinkedListNode<ClaimPiece> claimPieceNode)
        {
            // Walks backward from the previous piece, so the first claim found belongs to the
            // nearest earlier piece.
            var lastMcXyzabc = claimPieceNode.Previous.EnumerateBack().SelectMany(i => i.Value.ClaimList.OfType<IMcXyzabcClaim>()).FirstOrDefault();
            var mcXyzabc = claimPieceNode.Value.ClaimList.OfType<IMcXyzabcClaim>().FirstOrDefault();
            // Pieces without an IMcXyzabcClaim are left unchanged.
            if (mcXyzabc == null)
                return;
            var xyzabc = mcXyzabc.GetMcXyzabc();
            var lXyzabc = lastMcXyzabc?.GetMcXyzabc();
            // With no earlier claim there is no reference value, and the current value is left as
            // read.
            if (lXyzabc != null)
            {
                // A previous component of 3.0 gives a range from about -0.14 to 6.14 for the
                // current one.
                xyzabc.Normal.Set(i => MathUtil.Cycle(xyzabc.Normal.At(i), lXyzabc.Normal.At(i) - Math.PI, lXyzabc.Normal.At(i) + Math.PI));
            }
        }
    }
}
