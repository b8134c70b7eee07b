/*
 * XML-writable semantics applied in place to a ClaimPiece list node.
 */
using Hi.Common.XmlUtils;
namespace DrameLio.SoftParsers.Claims;

public interface INcSemantic : IToXElement
{
    string DisplayName { get; }
    void Build(LinkedListNode<ClaimPiece> claimPieceNode);
}
