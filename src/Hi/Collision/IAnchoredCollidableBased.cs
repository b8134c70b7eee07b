/*
 * Exposes a collidable's name and its IAnchoredCollidableNode.
 */
namespace Hi.Collision
{
	public interface IAnchoredCollidableBased
	{
		string CollidableName { get; }

		IAnchoredCollidableNode GetAnchoredCollidableNode();
	}
}
