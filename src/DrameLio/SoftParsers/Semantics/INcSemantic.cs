/*
 * A semantic with a display name and XElement form that is built from a claim-piece list node.
 */
using Hi.Common.XmlUtils;
using System.Collections.Generic;

namespace DrameLio.SoftParsers.Semantics
{
    public interface INcSemantic : IToXElement
    {
        string DisplayName { get; }

        void Build(LinkedListNode<ClaimPiece> claimPieceNode);
    }
}
