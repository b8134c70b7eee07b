/*
 * Branch node of the anchored collidable tree that returns its child nodes as a List and also
 * implements IExpandToBox3d.
 */
using System.Collections.Generic;
using Hi.Geom;

namespace Hi.Collision
{
	public interface IAnchoredCollidableStem : IAnchoredCollidableNode, IAnchoredCollidableBased, IExpandToBox3d
	{
		List<IAnchoredCollidableNode> GetAnchoredCollidables();
	}
}
