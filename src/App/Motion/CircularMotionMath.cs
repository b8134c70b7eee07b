/*
 * Static geometry helpers that turn the inputs of a circular-motion sentence into an arc center,
 * and write the resolved arc back into sentence JSON. Three center builders cover I/J/K given as
 * offsets from the start, as absolute coordinates, or as either per axis. Each builder treats a
 * NaN component as not supplied and leaves the center's plane-normal component equal to the
 * start's. ComputeArcCenter handles the radius form, and IsSameExceptAxis tests whether start and
 * end coincide within the plane. WriteMotionBlock stores the direction, center, sense and rotation
 * index under StringTable keys.
 */
using System;
using Hi.Geom;
using Hi.NcParsers;
using System.Text.Json.Nodes;
using App.Localization;

namespace App.Motion
{
    internal static class CircularMotionMath
    {
        /// <summary>
        /// 以起点加 I/J/K 相对偏移求圆心；缺失分量按 0 计，法向轴分量不偏移。
        /// </summary>
        public static vec3d_t OffsetPoint(vec3d_t start, int normalDir, double ij, double jk, double kq)
        {
            // NaN becomes a zero offset. For example, start (10,5,0) with I=3, J=NaN, K=7 and
            // normalDir 2 gives compose (3,0,7), which the next line reduces to (3,0,0), so the
            // center is (13,5,0).
            var compose = new vec3d_t(double.IsNaN(ij) ? 0d : ij, double.IsNaN(jk) ? 0d : jk, double.IsNaN(kq) ? 0d : kq);
            compose[normalDir] = 0d;
            return start + compose;
        }

        /// <summary>
        /// 以 I/J/K 作为绝对圆心坐标；缺失分量及法向轴分量取起点值。
        /// </summary>
        public static vec3d_t SetComponentsKeepingAxis(vec3d_t start, int normalDir, double ij, double jk, double kq)
        {
            // The object initializer runs after construction, so the start's normal-axis value
            // overwrites whatever absolute component was supplied for that axis.
            return new vec3d_t(double.IsNaN(ij) ? start.X : ij, double.IsNaN(jk) ? start.Y : jk, double.IsNaN(kq) ? start.Z : kq) { [normalDir] = start.At(normalDir) };
        }

        /// <summary>
        /// 逐轴求圆心分量：绝对轴直接取值，相对轴在起点上偏移；缺失分量及法向轴分量取起点值。
        /// </summary>
        public static vec3d_t ComputeAxisOffsets(vec3d_t start, int normalDir, double ij, double jk, double kq,
            bool iAbsolute, bool jAbsolute, bool kAbsolute)
        {
            var composeInStart = new vec3d_t(0d, 0d, 0d);
            for (int i = 0; i < 3; i++)
            {
                var compose = i == 0 ? ij : i == 1 ? jk : kq;
                var isAbsolute = i == 0 ? iAbsolute : i == 1 ? jAbsolute : kAbsolute;
                // For start.X = 10 and ij = 4, an absolute axis yields 4 and a relative axis
                // yields 14; a NaN component yields 10.
                composeInStart[i] = double.IsNaN(compose) ? start.At(i) : (isAbsolute ? compose : start.At(i) + compose);
            }
            // This is set after the loop so the normal axis ignores its input, whether that input
            // is absolute or relative.
            composeInStart[normalDir] = start.At(normalDir);
            return composeInStart;
        }

        /// <summary>
        /// 由半径求圆心：圆心位于投影弦的中垂线上，负半径取另一侧。
        /// </summary>
        public static vec3d_t ComputeArcCenter(vec3d_t start, vec3d_t end, int normalDir, bool isCounterClockwise, double radius)
        {
            var projectedEnd = new vec3d_t(end);
            // The end is flattened into the start's plane so the chord, and therefore the center,
            // lie in the arc plane.
            projectedEnd[normalDir] = start.At(normalDir);
            var middle = (start + projectedEnd) / 2d;
            var chord = projectedEnd - start;
            var halfChordSquare = (chord / 2d).LengthSquare;
            var heightSquare = radius * radius - halfChordSquare;
            // If |radius| is smaller than half the chord, height clamps to 0 and the center falls
            // on the chord midpoint. For example, start (0,0,0) and end (10,0,0) with radius 13
            // give halfChordSquare 25 and height 12; with radius 5 the height is 0 and the center
            // is (5,0,0).
            var height = heightSquare > 0d ? Math.Sqrt(heightSquare) : 0d;
            var normal = new vec3d_t(normalDir, isCounterClockwise ? 1d : -1d, 0d, 0d);
            // The cross product is perpendicular to the chord within the plane. Its side flips
            // with the direction sign in normal and again when the radius is negative.
            var offset = normal.GetCross(chord).GetNormalized() * height * (radius >= 0d ? 1d : -1d);
            return middle + offset;
        }

        /// <summary>
        /// The in-plane distance between start and end is compared against r (default 1e-6); any
        /// difference along the normal axis is ignored.
        /// </summary>
        public static bool IsSameExceptAxis(vec3d_t start, vec3d_t end, int normalDir, double r = 1e-6)
        {
            var deltaR = end - start;
            deltaR[normalDir] = 0d;
            return deltaR.Length < r;
        }

        /// <summary>
        /// This creates the CachedText294 object, which callers may index into afterwards; any
        /// existing ArcDirectionKey and CachedText294 entries are replaced.
        /// </summary>
        public static void WriteMotionBlock(JsonObject json, string direction, vec3d_t center, bool isCounterClockwise, int rotationIndex)
        {
            json[StringTable.ArcDirectionKey()] = new JsonObject { [StringTable.MotionNameKey()] = direction };
            var circularLocalWordConfig = new JsonObject { [StringTable.CachedText295()] = StringTable.CircularInterpolationName() };
            SoftNcUtil.SetVec3d(circularLocalWordConfig, StringTable.CenterXyzKey(), center);
            circularLocalWordConfig[StringTable.CounterClockwiseKey()] = isCounterClockwise;
            circularLocalWordConfig[StringTable.RotationIndexKey()] = rotationIndex;
            json[StringTable.CachedText294()] = circularLocalWordConfig;
        }
    }
}
