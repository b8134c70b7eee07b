/*
 * Lets an implementer return a list of anchored collidable pairs.
 */
using System.Collections.Generic;

namespace Hi.Collision
{
    public interface IGetAnchoredCollidablePairs
    {
        List<AnchoredCollidablePair> GetAnchoredCollidablePairs();
    }
}
