/*
 * Leaf of the anchored collidable tree: a collidable node that also reports its Anchor.
 */
using TalvoVan.Topo;

namespace Hi.Collision
{
	public interface IAnchoredCollidableLeaf : IAnchoredCollidableNode, IAnchoredCollidableBased, ICollidable
	{
		Anchor GetCollidableAnchor();
	}
}
