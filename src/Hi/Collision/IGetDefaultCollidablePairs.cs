/*
 * Lets an implementer return a list of anchored collidable pairs as its defaults.
 */
using System.Collections.Generic;

namespace Hi.Collision
{
    public interface IGetDefaultCollidablePairs
    {
        List<AnchoredCollidablePair> GetDefaultCollidablePairs();
    }
}
