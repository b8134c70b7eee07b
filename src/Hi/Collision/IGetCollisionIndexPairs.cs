/*
 * Supplies CollisionIndexPair entries as an enumerable sequence.
 */
using System.Collections.Generic;

namespace Hi.Collision
{
	public interface IGetCollisionIndexPairs
	{
		IEnumerable<CollisionIndexPair> GetCollisionIndexPairs();
	}
}
