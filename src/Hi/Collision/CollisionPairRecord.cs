using System.Runtime.InteropServices;
using Hi.Geom;

namespace Hi.Collision
{
    /// <summary>
    /// One pair of a batched check: anchors (topology handles), collidables (indices into the batch list) and the stored result.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct CollisionPairRecord
    {
        public mat4d_t last_mat_ab;
        public double safe_distance;
        public long anchor_a;
        public long anchor_b;
        public int collidable_a;
        public int collidable_b;
        public int memo_flag;
    }
}
