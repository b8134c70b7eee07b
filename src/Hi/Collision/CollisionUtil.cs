using App.Motion;
using Hi.Geom;

namespace Hi.Collision
{
    /// <summary>
    /// Collision checks between triangle meshes (<see cref="TriTree"/>): box-tree descent, then triangle-triangle
    /// intersection and distance against the safe distance.
    /// </summary>
    public static class CollisionUtil
    {
        /// <summary>
        /// Checks <paramref name="a"/> against <paramref name="b"/>, where <paramref name="matAB"/> maps the coordinates of
        /// <paramref name="b"/> into those of <paramref name="a"/>.
        /// </summary>
        /// <param name="maxStack">Most node pairs kept pending in the descent; past it the result is <see cref="CollisionFlag.Unk"/>.</param>
        /// <returns>True when the meshes intersect or come within <paramref name="safeDistance"/>; False when clear;
        /// NA when either side has no geometry; Unk when the matrix is not finite or the descent overflows.</returns>
        public static CollisionFlag Detect(ICollidable a, ICollidable b, mat4d_t matAB, double safeDistance, int maxStack)
        {
            if (a?.GetCollidee() is not TriTree ta || b?.GetCollidee() is not TriTree tb || ta.Nodes.Count == 0 || tb.Nodes.Count == 0)
                return CollisionFlag.NA;
            if (!matAB.IsFinite)
                return CollisionFlag.Unk;
            double safe = Math.Max(0, safeDistance);
            var stack = new Stack<(int, int)>();
            stack.Push((0, 0));
            var tbs = new tri3d_t[4];
            while (stack.Count > 0)
            {
                var (ia, ib) = stack.Pop();
                var na = ta.Nodes[ia];
                var nb = tb.Nodes[ib];
                var boxB = nb.Box.GetTransformedBoundingBox(matAB);
                if (BoxGap2(na.Box, boxB) > safe * safe)
                    continue;
                if (na.IsLeaf && nb.IsLeaf)
                {
                    for (int j = 0; j < nb.Count; j++)
                        tbs[j] = new tri3d_t(tb.Tris[nb.First + j], matAB);
                    for (int i = na.First; i < na.First + na.Count; i++)
                        for (int j = 0; j < nb.Count; j++)
                            if (TrianglesMeet(ta.Tris[i], tbs[j], safe))
                                return CollisionFlag.True;
                    continue;
                }
                if (stack.Count + 2 > maxStack)
                    return CollisionFlag.Unk;
                if (nb.IsLeaf || (!na.IsLeaf && na.Box.Dim.LengthSquare >= boxB.Dim.LengthSquare))
                {
                    stack.Push((ia + 1, ib));
                    stack.Push((na.Second, ib));
                }
                else
                {
                    stack.Push((ia, ib + 1));
                    stack.Push((ia, nb.Second));
                }
            }
            return CollisionFlag.False;
        }

        /// <summary>
        /// Checks a batch of pairs placed by the anchors of an assembly. Each anchor's pose is taken in the frame of
        /// <paramref name="anchorHandle"/>; a pair whose relative matrix equals its last one and whose stored flag is decided
        /// keeps that flag (state 2), the others are evaluated (state 3).
        /// <paramref name="itemFlags"/> gets the worst flag of each collidable over the pairs of state 2 or 3, and
        /// <paramref name="worst"/> the worst of those pairs' flags.
        /// </summary>
        /// <returns>0 when evaluated; nonzero when the assembly or the anchor handle is missing.</returns>
        public static int DetectPairs(long asmbHandle, long anchorHandle, List<ICollidable> collidables,
            CollisionPairRecord[] records, CollisionPairAnswer[] answers, int[] itemFlags, ref CollisionFlag worst, int maxStack)
        {
            if (asmbHandle == 0 || anchorHandle == 0)
                return 1;
            var poses = new Dictionary<long, mat4d_t?>();
            mat4d_t? Pose(long h)
            {
                if (h == 0) return null;
                if (!poses.TryGetValue(h, out var pose))
                    poses[h] = pose = TopoInterop.TopoAsmbTryGetMat4d(asmbHandle, h, anchorHandle, out var m) != 0 ? m : null;
                return pose;
            }
            var touched = new bool[itemFlags.Length];
            for (int i = 0; i < records.Length; i++)
            {
                var r = records[i];
                var ans = new CollisionPairAnswer { state = 0, flag = r.memo_flag, mat_ab = r.last_mat_ab };
                if (r.collidable_a >= 0 && r.collidable_b >= 0 && Pose(r.anchor_a) is { } ma && Pose(r.anchor_b) is { } mb)
                {
                    var m = mb * ma.GetInverse();
                    if (!m.IsFinite)
                        ans.state = 1;
                    else if (r.memo_flag is (int)CollisionFlag.True or (int)CollisionFlag.False && m.Equals(r.last_mat_ab))
                        ans.state = 2;
                    else
                    {
                        ans.state = 3;
                        ans.mat_ab = m;
                        ans.flag = (int)Detect(collidables[r.collidable_a], collidables[r.collidable_b], m, r.safe_distance, maxStack);
                    }
                }
                answers[i] = ans;
                if (ans.state < 2)
                    continue;
                if (worst > (CollisionFlag)ans.flag)
                    worst = (CollisionFlag)ans.flag;
                foreach (var c in new[] { r.collidable_a, r.collidable_b })
                {
                    if (!touched[c] || itemFlags[c] > ans.flag)
                        itemFlags[c] = ans.flag;
                    touched[c] = true;
                }
            }
            return 0;
        }

        private static double BoxGap2(in box3d_t a, in box3d_t b)
        {
            double d2 = 0;
            for (int k = 0; k < 3; k++)
            {
                double gap = Math.Max(a.Min[k] - b.Max[k], b.Min[k] - a.Max[k]);
                if (gap > 0) d2 += gap * gap;
            }
            return d2;
        }

        /// <summary>True when the triangles intersect or their distance is at most <paramref name="safe"/>.</summary>
        internal static bool TrianglesMeet(in tri3d_t a, in tri3d_t b, double safe)
        {
            for (int k = 0; k < 3; k++)
                if (SegmentPiercesTriangle(a[k], a[(k + 1) % 3], b) || SegmentPiercesTriangle(b[k], b[(k + 1) % 3], a))
                    return true;
            double safe2 = safe * safe;
            for (int k = 0; k < 3; k++)
            {
                if ((ClosestOnTriangle(a[k], b) - a[k]).LengthSquare <= safe2 || (ClosestOnTriangle(b[k], a) - b[k]).LengthSquare <= safe2)
                    return true;
                for (int l = 0; l < 3; l++)
                    if (SegmentDistance2(a[k], a[(k + 1) % 3], b[l], b[(l + 1) % 3]) <= safe2)
                        return true;
            }
            return false;
        }

        private static bool SegmentPiercesTriangle(vec3d_t p, vec3d_t q, in tri3d_t t)
        {
            var e1 = t.p1 - t.p0;
            var e2 = t.p2 - t.p0;
            var d = q - p;
            var h = d.GetCross(e2);
            double det = e1.Dot(h);
            if (det == 0)
                return false;
            var s = p - t.p0;
            double u = s.Dot(h) / det;
            if (u < 0 || u > 1) return false;
            var qv = s.GetCross(e1);
            double v = d.Dot(qv) / det;
            if (v < 0 || u + v > 1) return false;
            double w = e2.Dot(qv) / det;
            return w >= 0 && w <= 1;
        }

        private static vec3d_t ClosestOnTriangle(vec3d_t p, in tri3d_t t)
        {
            var a = t.p0; var b = t.p1; var c = t.p2;
            var ab = b - a; var ac = c - a; var ap = p - a;
            double d1 = ab.Dot(ap), d2 = ac.Dot(ap);
            if (d1 <= 0 && d2 <= 0) return a;
            var bp = p - b;
            double d3 = ab.Dot(bp), d4 = ac.Dot(bp);
            if (d3 >= 0 && d4 <= d3) return b;
            double vc = d1 * d4 - d3 * d2;
            if (vc <= 0 && d1 >= 0 && d3 <= 0) return a + ab * SafeDiv(d1, d1 - d3);
            var cp = p - c;
            double d5 = ab.Dot(cp), d6 = ac.Dot(cp);
            if (d6 >= 0 && d5 <= d6) return c;
            double vb = d5 * d2 - d1 * d6;
            if (vb <= 0 && d2 >= 0 && d6 <= 0) return a + ac * SafeDiv(d2, d2 - d6);
            double va = d3 * d6 - d5 * d4;
            if (va <= 0 && d4 - d3 >= 0 && d5 - d6 >= 0) return b + (c - b) * SafeDiv(d4 - d3, (d4 - d3) + (d5 - d6));
            double denom = va + vb + vc;
            if (denom == 0) return a;
            return a + ab * (vb / denom) + ac * (vc / denom);
        }

        private static double SafeDiv(double n, double d) => d == 0 ? 0 : n / d;

        private static double SegmentDistance2(vec3d_t p1, vec3d_t q1, vec3d_t p2, vec3d_t q2)
        {
            var d1 = q1 - p1; var d2 = q2 - p2; var r = p1 - p2;
            double a = d1.LengthSquare, e = d2.LengthSquare, f = d2.Dot(r);
            double s, t;
            if (a == 0 && e == 0) return r.LengthSquare;
            if (a == 0) { s = 0; t = Math.Clamp(f / e, 0, 1); }
            else
            {
                double c = d1.Dot(r);
                if (e == 0) { t = 0; s = Math.Clamp(-c / a, 0, 1); }
                else
                {
                    double b = d1.Dot(d2), denom = a * e - b * b;
                    s = denom != 0 ? Math.Clamp((b * f - c * e) / denom, 0, 1) : 0;
                    t = (b * s + f) / e;
                    if (t < 0) { t = 0; s = Math.Clamp(-c / a, 0, 1); }
                    else if (t > 1) { t = 1; s = Math.Clamp((b - c) / a, 0, 1); }
                }
            }
            return (p1 + d1 * s - (p2 + d2 * t)).LengthSquare;
        }
    }
}
