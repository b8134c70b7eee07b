/*
 * Record bundling the collision flag of each collidable, the colliding index pairs, and one
 * primary collision flag.
 */
using System.Collections.Generic;

namespace Hi.Collision;

public record MechCollisionResult(
    Dictionary<ICollidable, CollisionFlag> CollidableToFlagDictionary,
    List<CollisionIndexPair> CollisionIndexPairList,
    CollisionFlag PrimaryCollisionFlag
);
