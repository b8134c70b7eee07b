using System.Runtime.InteropServices;
using Hi.Geom;

namespace Hi.Collision
{
    /// <summary>
    /// Answer of a batched check for one pair. <see cref="state"/>: 0 no collidable or anchor pose,
    /// 1 non-finite relative matrix, 2 stored flag kept, 3 evaluated.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct CollisionPairAnswer
    {
        public int state;
        public int flag;
        public mat4d_t mat_ab;
    }
}
