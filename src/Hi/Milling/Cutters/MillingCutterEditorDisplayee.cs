/*
 * Renders an editable milling cutter, reading the current cutter from a callback on every call. In
 * detail mode it draws the profile as wire rings and meridians, a solid built from the profile,
 * and the flute contours. In bounding mode it draws the cutter body. When ShowClampedPortion is
 * on, the profile and the strut solid mesh are split at the cutter's exposed height, and the part
 * above that height is drawn in the clamped theme color. Split results live in a cache object
 * keyed on cutter state and swapped with Interlocked; ClearCache and Dispose release the native
 * meshes and drawings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using App.Motion;
using Hi.Common;
using Hi.Common.Collections;
using Hi.Disp;
using Hi.Geom;
using Hi.Geom.Resolution;
using Hi.Geom.Topo;
using TalvoVan.Topo;
using NormeTo;
using Hi.NcMech.Solids;

namespace Hi.Milling.Cutters
{
    /// <summary>
    /// Displays the editable MillingCutter.
    /// </summary>
    public class MillingCutterEditorDisplayee : IAnchoredDisplayee, IClearCache, IDisposable
    {
        /// <summary>
        /// Selects which branch Display takes; any other value makes Display throw
        /// NotImplementedException.
        /// </summary>
        public enum ShapeModeEnum
        {
            SolidBoundingShape = 0,
            DetailPhysicsShape = 1,
        }

        /// <summary>
        /// Defaults to the detail branch, which builds and caches profile drawings, a profile solid
        /// and flute displayees.
        /// </summary>
        public ShapeModeEnum ShapeMode { get; set; } = ShapeModeEnum.DetailPhysicsShape;

        /// <summary>
        /// Volatile so that Display and GetOrCreateClampedSolidSnapshot, possibly running on
        /// another thread, see a Dispose promptly and stop building or keeping native resources.
        /// </summary>
        private volatile bool _disposed;

        public MillingCutterEditorDisplayee()
        {
        }

        public MillingCutterEditorDisplayee(Func<MillingCutter> millingCutterHost)
        {
            // The callback is invoked on each Display, ExpandToBox3d and GetAnchor, so these
            // always act on whatever cutter it returns at that moment.
            MillingCutterSourceFunc = millingCutterHost;
        }

        /// <summary>
        /// The displayed MillingCutter。通过回调取始终可以取到最新的MillingCutter实例
        /// </summary>
        public Func<MillingCutter> MillingCutterSourceFunc { get; set; }

        private MillingCutter GetCurrentMillingCutter() => MillingCutterSourceFunc?.Invoke();

        public void Display(Bind bind)
        {
            if (_disposed)
            {
                return;
            }

            // A null cutter (no callback, or a callback returning null) draws nothing, whichever
            // mode is selected.
            var freshCutter = GetCurrentMillingCutter();
            if (freshCutter is null) return;

            if (ShapeMode == ShapeModeEnum.DetailPhysicsShape)
            {
                // The detail branch calls the callback again itself and manages its own caches, so
                // freshCutter is not passed on.
                DisplayDetailPhysicsShape(bind);
            }
            else if (ShapeMode == ShapeModeEnum.SolidBoundingShape)
            {
                // Returns null when ShowClampedPortion is off, which makes the overlay a no-op and
                // sends control to the plain cutter display below.
                var clampedSnapshot = GetOrCreateClampedSolidSnapshot(freshCutter);
                DisplayClampedSolidOverlay(bind, clampedSnapshot);

                // Fall back to full cutter body when no clamped portion is available.
                var clampedAvailable = (clampedSnapshot?.State ?? ClampState.None) != ClampState.None;
                if (!clampedAvailable)
                {
                    freshCutter.Display(bind);
                }
                else
                {
                    // Hands DisplayWithStrut a displayee that draws the split or clamped-colored
                    // solid, choosing the content from the snapshot state at draw time.
                    freshCutter.DisplayWithStrut(bind, new FuncDisplayee(
                        b => DisplayClampedSolidContent(b, freshCutter, clampedSnapshot), null));
                }
            }
            else
            {
                throw new NotImplementedException($"ShapeMode={ShapeMode} not implemented in MillingCutterEditorDisplayee");
            }
        }

        /// <summary>
        /// Turning this off makes the next snapshot request dispose the cached split and return
        /// null. It also switches DisplayDetailPhysicsShape to hash-code change detection.
        /// </summary>
        public bool ShowClampedPortion { get; set; } = false;

        /// <summary>Cached <see cref="MillingCutter.GetHashCode"/> for rebuild detection.</summary>
        private int _clampedPortionCutterHashCode;
        /// <summary>
        /// Cutter instance seen on the last detail display while ShowClampedPortion was on; null
        /// otherwise. Compared by reference to detect a swapped cutter.
        /// </summary>
        private MillingCutter _clampedPortionCutterRef;
        /// <summary>
        /// Cutter cache version seen on the last detail display; it stays 0 while
        /// ShowClampedPortion is off.
        /// </summary>
        private int _clampedPortionCacheVersion;
        /// <summary>
        /// Current split cache, published and replaced only through Interlocked.Exchange so the old
        /// instance is disposed exactly by whoever removed it.
        /// </summary>
        private ClampedPortionCache _clampedPortionSnapshot;
        /// <summary>
        /// Lazily built solid of the profile; cleared by ClearCache and rebuilt on the next detail
        /// display.
        /// </summary>
        private NativeTopoStl3d _profileTopo;
        /// <summary>
        /// Wire rings of the plain (unsplit) profile. They are used only when no clamped band
        /// drawing exists, and are disposed as soon as one appears.
        /// </summary>
        private Drawing _profileDrawing;
        private Drawing _profileCapDrawing;
        /// <summary>
        /// Created once per cache lifetime; each displayee captures the cutter instance it was
        /// created for, not the source callback.
        /// </summary>
        private List<FluteContourDisplayee> _fluteContourDisplayees;

        /// <summary>
        /// Point count for the dense rings drawn at each profile point.
        /// </summary>
        private const int ClampedSolidBandBrickCountOnCircle = 90;

        /// <summary>
        /// Point count for the coarse rings; it sets how many meridian lines and axis spokes are
        /// drawn.
        /// </summary>
        private const int ClampedSolidBrickCountOnCircle = 12;

        private ClampedPortionCache GetOrCreateClampedSolidSnapshot(MillingCutter cutter)
        {
            if (!ShowClampedPortion)
            {
                // Disposes and drops any existing split so that native meshes do not linger while
                // the feature is off.
                Interlocked.Exchange(ref _clampedPortionSnapshot, null)?.Dispose();
                return null;
            }

            var key = CutterCacheKey.Create(cutter);
            var shared = _clampedPortionSnapshot;
            // Record equality compares cutter, exposed height, cache version, solid and topo
            // instance; any change among them forces a full rebuild.
            if (shared is not null && shared.Key == key)
            {
                // A missing drawing counts as ready; only a drawing reporting IsStale == true
                // triggers a refresh.
                var drawingsReady =
                    shared.DrawingBelow?.IsStale != true &&
                    shared.DrawingAbove?.IsStale != true;
                // Refreshing rebuilds only the drawings from the stored profile lists and keeps
                // the split meshes. It returns false if the cache was disposed meanwhile, which
                // falls through to a full rebuild.
                if (drawingsReady || shared.TryRefreshDrawings())
                {
                    return shared;
                }
            }

            // Building can be slow, because it generates an STL from the topo and splits every
            // triangle; it is done outside any lock.
            var fresh = BuildClampedCache(key);
            var previous = Interlocked.Exchange(ref _clampedPortionSnapshot, fresh);
            previous?.Dispose();

            // Dispose safety: if this instance was disposed while we were building, release the new
            // snapshot's native topo handles immediately instead of waiting for our Dispose() to see them.
            if (_disposed)
            {
                Interlocked.Exchange(ref _clampedPortionSnapshot, null)?.Dispose();
            }

            return fresh;
        }

        /// <summary>
        /// Maps zero, negative and NaN to 0, since !(x &gt; 0) is true for NaN. For example, -3
        /// gives 0, NaN gives 0 and 4.5 gives 4.5.
        /// </summary>
        internal static double ClampToPositive(double clampedHeight_mm)
        {
            if (!(clampedHeight_mm > 0))
            {
                return 0;
            }

            return clampedHeight_mm;
        }

        /// <summary>
        /// 取 <c>clampedHeight_mm</c> 以上的母线子段；过滤后不足 2 个点时返回空列表。
        /// </summary>
        internal static List<PairZr> GetProfileAboveHeight(List<PairZr> profileZrList, double clampedHeight_mm)
        {
            // A null profile yields an empty list, which callers treat as "nothing above the
            // height".
            if (profileZrList is null)
            {
                return new List<PairZr>();
            }

            // Copies every pair first so the interpolated head never alters the caller's list.
            var fit = ListUtil.GetSubListWithInterpolatedHeadAndTail(
                profileZrList.Select(p => new PairZr(p.Z, p.R)).ToList(),
                clampedHeight_mm,
                double.PositiveInfinity,
                p => p.Z,
                (a, b) => a + b,
                (p, s) => p * s);

            // Snaps a head that lands within 1e-9 of the height onto it exactly; for example, with
            // height 7 a head Z of 6.9999999999 becomes 7 instead of being dropped by the filter
            // below.
            if (fit.Count > 0 && fit[0].Z != clampedHeight_mm && Math.Abs(fit[0].Z - clampedHeight_mm) <= 1e-9)
            {
                fit[0] = new PairZr(clampedHeight_mm, fit[0].R);
            }

            fit = fit.Where(p => p.Z >= clampedHeight_mm).ToList();
            // At least two points are needed to form any segment, so a single surviving point is
            // treated as empty.
            if (fit.Count >= 2)
            {
                return fit;
            }

            return new List<PairZr>();
        }

        internal static (List<PairZr> below, List<PairZr> above) SplitProfileAtHeight(
            List<PairZr> profileZrList,
            double height)
        {
            // The above part is computed first because its first point is reused as the seam of
            // the below part.
            var above = GetProfileAboveHeight(profileZrList, height);
            var below = new List<PairZr>();
            // When nothing lies above the height, below is returned empty as well, so callers see
            // no split at all.
            if (above.Count == 0)
            {
                return (below, above);
            }

            foreach (var pair in profileZrList)
            {
                // Assumes the profile is ordered by rising Z; the walk stops at the first point at
                // or above the height.
                if (pair.Z >= height)
                {
                    break;
                }

                // Drops points within 1e-9 under the height so the seam is not duplicated next to
                // above[0]. For example, with Z = 0, 5, 10 and height 7, below collects 0 and 5
                // and then gets above[0] appended.
                if (!(pair.Z >= height - 1e-9))
                {
                    below.Add(new PairZr(pair.Z, pair.R));
                }
            }

            // If every point sits at or above the height, there is no lower piece to close with a
            // seam.
            if (below.Count == 0)
            {
                return (below, above);
            }

            // The shared seam point makes the lower wireframe meet the upper band exactly at the
            // split height.
            below.Add(above[0]);
            return (below, above);
        }

        /// <summary>
        /// Builds a flat line-segment coordinate list with three parts: consecutive point pairs of
        /// a dense ring at every profile point, meridians joining the same index on adjacent coarse
        /// rings, and spokes from the axis at the first and last profile Z. The list must not be
        /// empty, because the first and last elements are indexed.
        /// </summary>
        internal static double[] GenClampedSolidBandDoubles(List<PairZr> zrList)
        {
            var pointsList = new List<vec3d_t>();

            foreach (var pair in zrList)
            {
                var circle = pair.GenCircle(ClampedSolidBandBrickCountOnCircle).ToList();
                // Pairs neighbouring points into segments: points p0, p1, p2 give segments p0-p1
                // and p1-p2.
                for (int k = 0; k + 1 < circle.Count; k++)
                {
                    pointsList.Add(circle[k]);
                    pointsList.Add(circle[k + 1]);
                }
            }

            var circles = zrList
                .Select(pair => pair.GenCircle(ClampedSolidBrickCountOnCircle).ToList())
                .ToList();

            for (int i = 0; i < ClampedSolidBrickCountOnCircle; i++)
            {
                for (int j = 0; j + 1 < circles.Count; j++)
                {
                    pointsList.Add(circles[j][i]);
                    pointsList.Add(circles[j + 1][i]);
                }
            }

            // Spokes are skipped for a zero-radius end, since they would collapse onto the axis.
            foreach (var pair in new[] { zrList[0], zrList[zrList.Count - 1] })
            {
                if (pair.R > 0)
                {
                    foreach (var vec in pair.GenCircle(ClampedSolidBrickCountOnCircle))
                    {
                        pointsList.Add(new vec3d_t(0, 0, pair.Z));
                        pointsList.Add(vec);
                    }
                }
            }

            return pointsList.SelectMany(v => v.Enumerate()).ToArray();
        }

        /// <summary>
        /// Like GenClampedSolidBandDoubles, but the dense ring is omitted for the last pair (the
        /// seam, which the upper band already draws). Only the base gets spokes, and they start at
        /// the origin rather than at the base Z.
        /// </summary>
        internal static double[] BuildProfileMeshFromBase(List<PairZr> zrList)
        {
            var vertices = new List<vec3d_t>();

            for (int j = 0; j + 1 < zrList.Count; j++)
            {
                var circle = zrList[j].GenCircle(ClampedSolidBandBrickCountOnCircle).ToList();
                for (int k = 0; k + 1 < circle.Count; k++)
                {
                    vertices.Add(circle[k]);
                    vertices.Add(circle[k + 1]);
                }
            }

            var rings = zrList
                .Select(pair => pair.GenCircle(ClampedSolidBrickCountOnCircle).ToList())
                .ToList();

            for (int i = 0; i < ClampedSolidBrickCountOnCircle; i++)
            {
                for (int j = 0; j + 1 < rings.Count; j++)
                {
                    vertices.Add(rings[j][i]);
                    vertices.Add(rings[j + 1][i]);
                }
            }

            var basePair = zrList[0];
            if (basePair.R > 0)
            {
                foreach (var vec in basePair.GenCircle(ClampedSolidBrickCountOnCircle))
                {
                    vertices.Add(new vec3d_t(0, 0, 0));
                    vertices.Add(vec);
                }
            }

            return vertices.SelectMany(v => v.Enumerate()).ToArray();
        }

        private static int ClampedTriangleSideOfHeight(
            double z,
            double h,
            double tol)
        {
            // Classifies a vertex with a tolerance band; with h = 7 and tol = 1e-9, z = 6.9 gives
            // -1, z = 7 ± 5e-10 gives 0 and z = 7.5 gives 1.
            if (z < h - tol)
            {
                return -1;
            }

            return z > h + tol ? 1 : 0;
        }

        /// <summary>在 z == height 处对三角形边插值得到交点（用于横剖面）。</summary>
        private static vec3d_t InterpolateClampedTriangleEdgeAtHeight(
            vec3d_t a,
            vec3d_t b,
            double height)
        {
            // Ordering the endpoints makes the result independent of edge direction. The caller
            // only passes edges whose ends lie strictly on opposite sides, so high.z - low.z is
            // never zero.
            var low = a.z < b.z ? a : b;
            var high = a.z < b.z ? b : a;
            // Linear parameter along the edge; for a from (0,0,0) to (10,0,10) at height 7, t =
            // 0.7 and the point is (7,0,7).
            double t = (height - low.z) / (high.z - low.z);
            double dx = (high.x - low.x) * t;
            double dy = (high.y - low.y) * t;
            double x = low.x + dx;
            double y = low.y + dy;
            return new vec3d_t(x, y, height);
        }

        private static void AppendClampedPolygonFanTriangles(
            List<vec3d_t> polygon,
            List<tri3d_t> destination)
        {
            // Fan triangulation from the first vertex assumes a convex polygon, which holds for a
            // triangle clipped by a plane. A 3-vertex polygon yields one triangle, a 4-vertex one
            // yields two, and fewer yield none.
            for (int i = 1; i + 1 < polygon.Count; i++)
            {
                destination.Add(new tri3d_t(polygon[0], polygon[i], polygon[i + 1]));
            }
        }

        /// <summary>
        /// 高度切开调用：
        /// lowerHalfMesh（Z ≤ height）
        /// <br/>
        /// upperHalfMesh（Z ≥ height）
        /// </summary>
        internal static (Stl lowerHalfMesh, Stl upperHalfMesh) SplitStlAtHeight(
            IReadOnlyList<tri3d_t> triangles,
            double height)
        {
            // Rejects NaN and infinity because every side test would otherwise fail silently and
            // misclassify all triangles.
            if (!double.IsFinite(height))
            {
                throw new InvalidOperationException($"{nameof(SplitStlAtHeight)} height is not finite: {height}");
            }

            const double dzTol = 1e-9;
            // Both meshes are presized to the input count; a split can add up to three triangles
            // per crossing input.
            Stl lowerHalfMesh = new Stl(triangles.Count);
            Stl upperHalfMesh = new Stl(triangles.Count);
            var polygonLower = new List<vec3d_t>(4);
            var polygonUpper = new List<vec3d_t>(4);

            foreach (tri3d_t tri in triangles)
            {
                tri3d_t t = tri;
                if (!t.p0.IsAllFinite || !t.p1.IsAllFinite || !t.p2.IsAllFinite)
                {
                    throw new InvalidOperationException(
                        $"{nameof(SplitStlAtHeight)} encountered non-finite vertex: p0={t.p0} p1={t.p1} p2={t.p2}");
                }

                int side0 = ClampedTriangleSideOfHeight(t.p0.z, height, dzTol);
                int side1 = ClampedTriangleSideOfHeight(t.p1.z, height, dzTol);
                int side2 = ClampedTriangleSideOfHeight(t.p2.z, height, dzTol);

                bool anyUpper = side0 > 0 || side1 > 0 || side2 > 0;
                bool anyLower = side0 < 0 || side1 < 0 || side2 < 0;

                if (!anyUpper && !anyLower)
                {
                    // Entirely near plane: choose a side by the triangle normal
                    bool preferLower = ((t.p1 - t.p0).GetCross(t.p2 - t.p0)).z >= 0;
                    (preferLower ? lowerHalfMesh : upperHalfMesh).Tris.Add(t);
                    continue;
                }

                // Entirely lower half
                if (!anyUpper)
                {
                    lowerHalfMesh.Tris.Add(t);
                    continue;
                }

                // Entirely upper half
                if (!anyLower)
                {
                    upperHalfMesh.Tris.Add(t);
                    continue;
                }

                // Triangle crosses the plane: split into upper and lower polygons
                polygonLower.Clear();
                polygonUpper.Clear();

                // Walks the edges in their original order so both clipped polygons keep the
                // triangle's winding.
                for (int i = 0; i < 3; i++)
                {
                    vec3d_t v0 = t[i];
                    int si = i == 0 ? side0 : (i == 1 ? side1 : side2);

                    int nextIndex = (i + 1) % 3;
                    int nextSign = nextIndex == 0 ? side0 : (nextIndex == 1 ? side1 : side2);

                    // A vertex on the plane (side 0) goes into both polygons and, having a zero
                    // sign product, adds no intersection point.
                    if (si <= 0)
                    {
                        polygonLower.Add(v0);
                    }
                    if (si >= 0)
                    {
                        polygonUpper.Add(v0);
                    }

                    // For sides (-1, 1, 1) the lower polygon becomes p0, I01, I20 (one triangle)
                    // and the upper one I01, p1, p2, I20 (two triangles).
                    if (si * nextSign < 0)
                    {
                        var inter = InterpolateClampedTriangleEdgeAtHeight(v0, t[nextIndex], height);
                        polygonLower.Add(inter);
                        polygonUpper.Add(inter);
                    }
                }

                AppendClampedPolygonFanTriangles(polygonLower, lowerHalfMesh.Tris);
                AppendClampedPolygonFanTriangles(polygonUpper, upperHalfMesh.Tris);
            }

            return (lowerHalfMesh, upperHalfMesh);
        }

        /// <summary>
        /// Never throws for ordinary failures: any exception inside is swallowed and yields a None
        /// cache with empty profiles, so display falls back to the unsplit cutter.
        /// </summary>
        internal static ClampedPortionCache BuildClampedCache(CutterCacheKey key)
        {
            var state = ClampState.None;
            NativeTopoStl3d topoBelow = null;
            NativeTopoStl3d topoAbove = null;
            Drawing aboveProfileDrawing = null;
            Drawing belowProfileDrawing = null;
            List<PairZr> profileBelow = null;
            List<PairZr> profileAbove = null;

            try
            {
                var cutter = key.Cutter;
                var height = ClampToPositive(key.ExposedHeight);

                var below = new List<PairZr>();
                var above = new List<PairZr>();
                // When the height reaches the full cutter height, both profile lists stay empty
                // and no band drawings are made.
                if (height < cutter.FullHeight_mm)
                {
                    (below, above) = SplitProfileAtHeight(cutter.ShaperProfile?.GetZrList(), height);
                }
                profileBelow = below;
                profileAbove = above;

                var topo = key.Topo;
                if (topo is not null)
                {
                    // Starts from the reversed (empty) box; if it is still reversed after
                    // expansion, the topo has no extent to split.
                    var box = box3d_t.ReversedPoleBox;
                    topo.ExpandToBox3d(ref box);
                    if (box.IsReversedPoleBox)
                    {
                        state = ClampState.None;
                    }
                    else if (box.Min.z >= height - 1e-9)
                    {
                        state = ClampState.Entire;
                    }
                    else if (box.Max.z <= height + 1e-9)
                    {
                        state = ClampState.None;
                    }
                    else
                    {
                        var stl = topo.GenStl();
                        if (stl is not null)
                        {
                            var (lowerMesh, upperMesh) = SplitStlAtHeight(stl.Tris, height);
                            // After the exact split, an empty lower or upper mesh still collapses
                            // to Entire or None, avoiding a needless native mesh.
                            if (lowerMesh.Tris.Count == 0)
                            {
                                state = ClampState.Entire;
                            }
                            else if (upperMesh.Tris.Count == 0)
                            {
                                state = ClampState.None;
                            }
                            else
                            {
                                // These native meshes are owned by the returned cache and released
                                // by its Dispose.
                                topoBelow = new NativeTopoStl3d(lowerMesh);
                                topoAbove = new NativeTopoStl3d(upperMesh);
                                state = ClampState.Split;
                            }
                        }
                    }
                }

                if (above.Count >= 2)
                {
                    // This band from the profile above the height goes into the constructor's
                    // drawingBelow slot, and the below mesh into drawingAbove; the display methods
                    // read them in that arrangement.
                    aboveProfileDrawing = new Drawing(GenClampedSolidBandDoubles(above), default(Stamp), 1, true);
                }
                if (below.Count >= 2)
                {
                    belowProfileDrawing = new Drawing(BuildProfileMeshFromBase(below), default(Stamp), 1, true);
                }
            }
            catch (Exception)
            {
                // Releases any native handles made before the failure, since the returned cache
                // would not own them.
                topoBelow?.Dispose();
                topoBelow = null;
                topoAbove?.Dispose();
                topoAbove = null;
                aboveProfileDrawing?.Dispose();
                aboveProfileDrawing = null;
                belowProfileDrawing?.Dispose();
                belowProfileDrawing = null;
                state = ClampState.None;
                profileBelow = null;
                profileAbove = null;
            }

            return new ClampedPortionCache(key, state, topoBelow, topoAbove,
                aboveProfileDrawing, belowProfileDrawing, profileBelow, profileAbove);
        }

        private static void DisplayClampedSolidOverlay(
            Bind bind,
            ClampedPortionCache snapshot)
        {
            var refDrawing = snapshot?.DrawingBelow;
            if (refDrawing is null)
            {
                return;
            }

            // Draws DrawingBelow, which holds the above-height band, in the clamped theme color
            // with a thin line; every push is matched by a pop so bind state is restored.
            bind.PushColorByRgb(ICutter.ClampedThemeColor);
            bind.PushLineWidth(0.001);
            refDrawing.Display(bind);
            bind.PopLineWidth();
            bind.PopColor();
        }

        private static void DisplayClampedSolidContent(
            Bind bind,
            MillingCutter cutter,
            ClampedPortionCache sharedClampedMesh)
        {
            var solid = sharedClampedMesh?.Key.Solid;
            var state = sharedClampedMesh?.State ?? ClampState.None;

            // Split draws the lower mesh in the solid's own color and the upper mesh in the
            // clamped color.
            if (state == ClampState.Split &&
                    sharedClampedMesh.TopoBelow.Size >= 0 &&
                    sharedClampedMesh.TopoAbove.Size >= 0)
            {
                solid.Display(bind, sharedClampedMesh.TopoBelow, solid.Rgb);
                solid.Display(bind, sharedClampedMesh.TopoAbove, ICutter.ClampedThemeColor);
            }
            else if (state == ClampState.Entire &&
                ReferenceEquals(solid.GetTopo(), sharedClampedMesh.Key.Topo))
            {
                solid.Display(bind, sharedClampedMesh.Key.Topo, ICutter.ClampedThemeColor);
            }
            else
            {
                cutter.StrutTopoBrick?.Display(bind);
            }
        }

        private void DisplayDetailPhysicsShape(Bind bind)
        {
            var _MillingCutter = GetCurrentMillingCutter();
            if (_MillingCutter is null) return;

            // With ShowClampedPortion on, change detection uses instance identity plus the
            // cutter's cache version; with it off, it uses only GetHashCode.
            int cacheVersion = ShowClampedPortion ? _MillingCutter.ReadCacheVersion() : 0;
            var cacheOutdated = ShowClampedPortion
                ? !ReferenceEquals(_clampedPortionCutterRef, _MillingCutter) || _clampedPortionCacheVersion != cacheVersion
                : _clampedPortionCutterHashCode != _MillingCutter.GetHashCode();
            if (cacheOutdated)
            {
                ClearCache();
            }
            // Recorded after the check so the next call compares against this cutter.
            _clampedPortionCutterHashCode = _MillingCutter.GetHashCode();
            _clampedPortionCutterRef = ShowClampedPortion ? _MillingCutter : null;
            _clampedPortionCacheVersion = cacheVersion;

            var clampedSnapshot = GetOrCreateClampedSolidSnapshot(_MillingCutter);

            var hasClampedWhenRefDrawingCreated = clampedSnapshot?.DrawingBelow is not null;

            // Once a clamped band exists, the plain profile drawings would overlap it, so they are
            // disposed; they are rebuilt when the band goes away.
            if (hasClampedWhenRefDrawingCreated && (_profileDrawing is not null || _profileCapDrawing is not null))
            {
                var profileDrawing = _profileDrawing;
                _profileDrawing = null;
                profileDrawing?.Dispose();
                var capDrawing = _profileCapDrawing;
                _profileCapDrawing = null;
                capDrawing?.Dispose();
            }

            if (_profileDrawing is null && !hasClampedWhenRefDrawingCreated)
            {
                var profileZrList = _MillingCutter.ShaperProfile?.GetZrList();
                if (profileZrList is not null)
                {
                    // Doubling each point and then dropping the first and last copies turns p0,
                    // p1, p2 into p0 p1 p1 p2, the segment pairs p0-p1 and p1-p2.
                    _profileDrawing = new Drawing(profileZrList
                        .SelectMany(pair => pair.GenCircle(ClampedSolidBandBrickCountOnCircle)
                            .SelectMany(p => new[] { p, p })
                            .Skip(1)
                            .SkipLast(1))
                        .SelectMany(p => p.Enumerate())
                        .ToArray(), default(Stamp), 1);

                    var sliceRings = profileZrList
                        .Select(pair => pair.GenCircle(ClampedSolidBrickCountOnCircle).ToList())
                        .ToList();
                    // The same doubling trick across the rings, at each of the coarse indices,
                    // gives meridian segments between adjacent profile points.
                    IEnumerable<vec3d_t> capPoints = Enumerable.Range(0, ClampedSolidBrickCountOnCircle)
                        .SelectMany(index => sliceRings
                            .SelectMany(ring => new[] { ring[index], ring[index] })
                            .Skip(1)
                            .SkipLast(1));

                    var firstPair = profileZrList.FirstOrDefault();
                    if (firstPair is not null && firstPair.R > 0)
                    {
                        // Base spokes start at the origin, while top spokes start on the axis at
                        // the last profile Z.
                        capPoints = capPoints.Concat(firstPair.GenCircle(ClampedSolidBrickCountOnCircle)
                            .SelectMany(p => new[] { new vec3d_t(0, 0, 0), p }));
                    }

                    var lastPair = profileZrList.LastOrDefault();
                    if (lastPair is not null && lastPair.R > 0)
                    {
                        capPoints = capPoints.Concat(lastPair.GenCircle(ClampedSolidBrickCountOnCircle)
                            .SelectMany(p => new[] { new vec3d_t(0, 0, lastPair.Z), p }));
                    }

                    _profileCapDrawing = new Drawing(capPoints.SelectMany(p => p.Enumerate()).ToArray(), default(Stamp), 1);
                }
            }

            if (_profileTopo is null)
            {
                var profilePoints = ProfileMath.BuildProfilePoints(_MillingCutter);
                if (profilePoints is not null)
                {
                    var cylindroid = new Cylindroid(profilePoints.ToArray());
                    // The solid is tessellated with resolution values 0.1 and one degree converted
                    // to radians.
                    var stl = cylindroid.GenStl(new PolarResolution2d(0.1, MathUtil.ToRad(1)));
                    _profileTopo = new NativeTopoStl3d(stl);
                }
            }

            var fluteContourList = _MillingCutter.Fluting?.GetFluteContourList();
            if (_fluteContourDisplayees is null && fluteContourList is not null)
            {
                var displayees = new List<FluteContourDisplayee>();
                foreach (var fluteContour in fluteContourList)
                {
                    // The lambda captures this call's cutter, so the contours keep showing that
                    // instance until ClearCache discards them.
                    displayees.Add(new FluteContourDisplayee(() => _MillingCutter, fluteContour));
                }
                _fluteContourDisplayees = displayees;
            }

            var fluteContours = _fluteContourDisplayees;
            if (fluteContours is not null)
            {
                // Locks the same list that ClearCache clears under its lock, so clearing does not
                // interleave with this enumeration.
                lock (fluteContours)
                {
                    foreach (var disp in fluteContours)
                    {
                        disp?.Display(bind);
                    }
                }
            }

            // With a split, the above band is drawn in the clamped color and the below mesh in
            // blue; otherwise both plain profile drawings are drawn in blue.
            if (hasClampedWhenRefDrawingCreated)
            {
                DisplayClampedSolidOverlay(bind, clampedSnapshot);
                bind.PushColorByRgb(0, 0, 1);
                bind.PushLineWidth(0.001);
                clampedSnapshot.DrawingAbove?.Display(bind);
                bind.PopLineWidth();
                bind.PopColor();
            }
            else
            {
                bind.PushColorByRgb(0, 0, 1);
                bind.PushLineWidth(0.001);
                _profileDrawing?.Display(bind);
                _profileCapDrawing?.Display(bind);
                bind.PopLineWidth();
                bind.PopColor();
            }

            // Solid content follows the wireframes, and the profile solid is drawn last.
            DisplayClampedSolidContent(bind, _MillingCutter, clampedSnapshot);
            _profileTopo?.Display(bind);
        }

        /// <summary>
        /// 缓存索引键：用于判断缓存是否仍对应当前输入。
        /// </summary>
        internal sealed record CutterCacheKey(
            MillingCutter Cutter,
            double ExposedHeight,
            int CutterHashCode,
            Solid Solid,
            NativeTopoStl3d Topo)
        {
            /// <summary>
            /// The CutterHashCode slot is filled with the cutter's cache version. Solid and topo
            /// are captured as instances, so a regenerated strut mesh changes the key.
            /// </summary>
            public static CutterCacheKey Create(MillingCutter cutter)
            {
                int cacheVersion = cutter.ReadCacheVersion();
                double exposedHeight = cutter.ExposedHeight_mm;
                var solid = cutter.StrutTopoBrick?.GetSolid();
                return new CutterCacheKey(cutter, exposedHeight, cacheVersion, solid, solid?.GetTopo());
            }
        }

        /// <summary>
        /// Owns the split meshes and band drawings for one key; Dispose releases them once, and
        /// TryRefreshDrawings can rebuild the drawings in place.
        /// </summary>
        internal sealed class ClampedPortionCache : IDisposable
        {
            public ClampedPortionCache(
                CutterCacheKey key,
                ClampState state,
                NativeTopoStl3d topoBelow,
                NativeTopoStl3d topoAbove,
                Drawing drawingBelow,
                Drawing drawingAbove,
                List<PairZr> profileBelow,
                List<PairZr> profileAbove)
            {
                Key = key;
                State = state;
                TopoBelow = topoBelow;
                TopoAbove = topoAbove;
                DrawingBelow = drawingBelow;
                DrawingAbove = drawingAbove;
                // Null profiles, as passed after a build failure, become empty lists so
                // TryRefreshDrawings can test Count without null checks.
                ProfileBelow = profileBelow ?? new List<PairZr>();
                ProfileAbove = profileAbove ?? new List<PairZr>();
            }

            public CutterCacheKey Key { get; }

            public ClampState State { get; }

            public NativeTopoStl3d TopoBelow { get; }

            public NativeTopoStl3d TopoAbove { get; }

            public Drawing DrawingBelow { get; private set; }

            public Drawing DrawingAbove { get; private set; }

            public List<PairZr> ProfileBelow { get; }

            public List<PairZr> ProfileAbove { get; }

            public bool TryRefreshDrawings()
            {
                // New drawings are built before taking the lock so the expensive work does not
                // block Dispose.
                var aboveProfileDrawing = ProfileAbove.Count >= 2
                    ? new Drawing(GenClampedSolidBandDoubles(ProfileAbove), default(Stamp), 1, true)
                    : null;
                var belowProfileDrawing = ProfileBelow.Count >= 2
                    ? new Drawing(BuildProfileMeshFromBase(ProfileBelow), default(Stamp), 1, true)
                    : null;

                lock (_syncRoot)
                {
                    // If Dispose ran in between, the fresh drawings are released here and false
                    // tells the caller to rebuild.
                    if (_disposed)
                    {
                        aboveProfileDrawing?.Dispose();
                        belowProfileDrawing?.Dispose();
                        return false;
                    }

                    DrawingBelow?.Dispose();
                    DrawingAbove?.Dispose();
                    // Keeps the same slot arrangement as BuildClampedCache: the above-height band
                    // goes into DrawingBelow.
                    DrawingBelow = aboveProfileDrawing;
                    DrawingAbove = belowProfileDrawing;
                    return true;
                }
            }

            public void Dispose()
            {
                // Only the first caller flips the flag; resources are released outside the lock,
                // after which TryRefreshDrawings refuses to swap.
                lock (_syncRoot)
                {
                    if (_disposed) return;
                    _disposed = true;
                }

                TopoBelow?.Dispose();
                TopoAbove?.Dispose();
                DrawingBelow?.Dispose();
                DrawingAbove?.Dispose();
            }

            private readonly object _syncRoot = new();
            private bool _disposed;
        }

        /// <summary>
        /// None: nothing of the solid lies above the height, or there is no topo or the build
        /// failed. Entire: the whole solid is at or above it. Split: both meshes exist.
        /// </summary>
        internal enum ClampState
        {
            None,
            Entire,
            Split,
        }

        public void ExpandToBox3d(ref box3d_t dst)
        {
            // Either part can be missing; the box is then expanded only by what exists, and left
            // unchanged without a cutter.
            this.GetCurrentMillingCutter()?.StrutTopoBrick?.ExpandToBox3d(ref dst);
            this.GetCurrentMillingCutter()?.Fluting?.ExpandToBox3d(ref dst);
        }

        public Anchor GetAnchor()
        {
            // Returns null when there is no current cutter.
            return this.GetCurrentMillingCutter()?.CutterTip;
        }

        public void ClearCache()
        {
            // Each field is detached before its object is disposed, so a later Display sees null
            // and rebuilds rather than using a disposed object.
            var profileDrawing = _profileDrawing;
            _profileDrawing = null;
            profileDrawing?.Dispose();
            _profileCapDrawing?.Dispose();
            _profileCapDrawing = null;
            var profileTopo = _profileTopo;
            _profileTopo = null;
            profileTopo?.Dispose();

            Interlocked.Exchange(ref _clampedPortionSnapshot, null)?.Dispose();
            // The displayees are disposed first; the list is then emptied under its lock to
            // coordinate with a Display that still holds a reference to it.
            var fluteContours = Interlocked.Exchange(ref _fluteContourDisplayees, null);
            if (fluteContours is not null)
            {
                foreach (var disp in fluteContours)
                {
                    disp?.Dispose();
                }
                lock (fluteContours)
                {
                    fluteContours.Clear();
                }
            }
        }

        protected virtual void Dispose(bool disposing)
        {
            // The flag is set before ClearCache so that Display and snapshot building stop using
            // or publishing resources.
            if (_disposed) return;
            _disposed = true;

            if (disposing)
            {
                ClearCache();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private object CacheLock { get; } = new();
    }
}
