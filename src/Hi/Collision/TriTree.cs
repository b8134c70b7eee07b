using System.Threading;
using Hi.Geom;

namespace Hi.Collision
{
    /// <summary>
    /// Bounding-volume tree (axis-aligned boxes) over the finite triangles of a mesh; the geometry a collision check runs on.
    /// </summary>
    public class TriTree : ICollidee
    {
        private const int LeafSize = 4;
        internal readonly tri3d_t[] Tris;
        internal readonly List<Node> Nodes = new();
        private int nonFiniteWarningPending;

        /// <summary>A node; a leaf holds <see cref="Count"/> triangles from <see cref="First"/>, an inner node has its first child next to it and its second at <see cref="Second"/>.</summary>
        internal struct Node
        {
            public box3d_t Box;
            public int First;
            public int Count;
            public int Second;
            public readonly bool IsLeaf => Count > 0;
        }

        public TriTree(IEnumerable<tri3d_t> tris)
        {
            var finite = new List<tri3d_t>();
            foreach (var t in tris)
            {
                if (t.p0.IsAllFinite && t.p1.IsAllFinite && t.p2.IsAllFinite)
                    finite.Add(t);
                else
                    NonFiniteTriangleCount++;
            }
            TriangleCount = finite.Count + NonFiniteTriangleCount;
            nonFiniteWarningPending = NonFiniteTriangleCount > 0 ? 1 : 0;
            Tris = finite.ToArray();
            if (Tris.Length == 0)
                return;
            var centres = Tris.Select(t => (t.p0 + t.p1 + t.p2) / 3).ToArray();
            Build(0, Tris.Length, centres);
        }

        /// <summary>Number of triangles given, finite or not.</summary>
        public int TriangleCount { get; }

        /// <summary>Number of triangles left out because a vertex is not finite.</summary>
        public int NonFiniteTriangleCount { get; }

        /// <summary>True once, the first time it is called on a tree that left out non-finite triangles.</summary>
        public bool TakeNonFiniteTrianglesWarning() => Interlocked.Exchange(ref nonFiniteWarningPending, 0) == 1;

        /// <summary>Bounding box of the whole mesh (reversed-pole box when empty).</summary>
        public box3d_t Box => Nodes.Count > 0 ? Nodes[0].Box : box3d_t.ReversedPoleBox;

        private int Build(int first, int count, vec3d_t[] centres)
        {
            var box = box3d_t.ReversedPoleBox;
            for (int i = first; i < first + count; i++)
                box = box.Expanded(Tris[i].p0).Expanded(Tris[i].p1).Expanded(Tris[i].p2);
            int index = Nodes.Count;
            Nodes.Add(new Node { Box = box, First = first, Count = count });
            if (count <= LeafSize)
                return index;
            int axis = box.Dim.MaxAbsDir;
            var order = Enumerable.Range(first, count).OrderBy(i => centres[i][axis]).ToArray();
            var tris = order.Select(i => Tris[i]).ToArray();
            var cs = order.Select(i => centres[i]).ToArray();
            Array.Copy(tris, 0, Tris, first, count);
            Array.Copy(cs, 0, centres, first, count);
            int half = count / 2;
            Build(first, half, centres);
            int second = Build(first + half, count - half, centres);
            Nodes[index] = new Node { Box = box, Second = second };
            return index;
        }
    }
}
