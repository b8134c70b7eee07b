/*
 * Combines collidable, anchor and topo-index getters with a separate collidable-anchor accessor.
 */
using Hi.Collision;
using TalvoVan.Topo;

namespace Hi.Collisions
{
	public interface IAnchoredCollidabled : IGetCollidable, IGetAnchor, IGetTopoIndex
	{
		Anchor GetCollidableAnchor();
	}
}
