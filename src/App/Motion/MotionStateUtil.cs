/*
 * Reads machine state from parsed NC syntax pieces held in a lazy linked list and estimates
 * rapid-move times. Lookups step to the node's predecessor and enumerate backward until a piece's
 * JSON yields the wanted value. Duration estimation takes the slowest axis, with linear axes
 * sharing the rapid rate and Y further capped by a rotary rate. Offset helpers read an offset
 * state and offset vectors from a piece's JSON and add them to get positions before and after the
 * offset change.
 */
using App.Localization;
using Hi.Common.Collections;
using Hi.Geom;
using Hi.NcParsers;
using Hi.NcParsers.Dependencys;
using Hi.NcParsers.Syntaxs;
using Hi.NcParsers.LogicSyntaxs;
using DrameLio.Args;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace App.Motion
{
    internal static class MotionStateUtil
    {
        /// <summary>
        /// Returns the nearest earlier value stored under key in a piece's state object, passed
        /// through ToRad; null when the node has no predecessor or no earlier piece holds the key.
        /// </summary>
        internal static double? FindPreviousAngleRadians(LazyLinkedListNode<SyntaxPiece> node, string key)
        {
            var previous = node.Previous; if (previous is null) return null;
            foreach (var item in previous.EnumerateBack())
            {
                var state = item.Value.JsonObject[StringTable.StateKey()]?.AsObject();
                var value = state?.GetMachineStateDouble(key);
                if (value != null) return value.Value.ToRad();
            }

            return null;
        }
        internal static double? FindPreviousAngle(LazyLinkedListNode<SyntaxPiece> node)
            => FindPreviousAngleRadians(node, StringTable.CachedText157());
        internal static double GetRapidFeedrateRad(List<INcDependency> dependencies, string axisName)
        {
            var rate = dependencies?.OfType<IRapidFeedrateConfig>().FirstOrDefault()?.GetRotaryAxisRapidRate_degdmin(axisName);
            // Falls back to the controller default when no IRapidFeedrateConfig exists or it
            // returns null; dividing by 60 turns a per-minute rate into per-second, e.g. 3600
            // becomes 60 before ToRad.
            return ((rate ?? ControllerParameterTableBase.DefaultRotaryRapidRate_degdmin) / 60.0).ToRad();
        }
        /// <summary>
        /// Each axis gets the share of rapidRate matching its part of the move, so linear axes
        /// finish together, e.g. delta (3,4,0) at rate 10 gives rates 6, 8, 0 and 0.5 s; Z gives
        /// 0/0 and is skipped.
        /// </summary>
        internal static TimeSpan CalculateRapidMoveDuration(vec3d_t start, vec3d_t end, double rapidRate, double rotaryRate)
        {
            var delta = (end - start).GetEachValueAbs();
            var duration = TimeSpan.Zero;
            vec3d_t axisRates = default;
            double length = delta.Length;
            for (int i = 0; i < 3; ++i)
            {
                if (!double.IsNaN(delta.At(i)))
                {
                    double axisRate = rapidRate * delta.At(i) / length; axisRates[i] = axisRate;
                    UpdateMaxDuration(axisRate, delta.At(i), ref duration);
                }
            }
            // With no Y travel there is no rotary limit to apply.
            if (delta.Y == 0) return duration;
            var nearest = GeomUtil.GetNearestPointOnLineSegment(new vec2d_t(0, 0), start.XY, end.XY);
            // The Y rate is capped by rotaryRate times the X of the point on the start–end XY
            // segment nearest the origin, and the longer time wins.
            UpdateMaxDuration(System.Math.Min(nearest.X * rotaryRate, axisRates.Y), delta.Y, ref duration);
            return duration;
        }
        /// <summary>
        /// Keeps the largest time seen; non-finite results such as from a zero or NaN rate are
        /// ignored.
        /// </summary>
        static void UpdateMaxDuration(double rate, double distance, ref TimeSpan duration)
        {
            var seconds = distance / rate;
            if (!double.IsFinite(seconds)) return;
            var candidate = TimeSpan.FromSeconds(seconds);
            if (duration < candidate) duration = candidate;
        }
        internal static dvec3d_t GetPreviousPositionPair(LazyLinkedListNode<SyntaxPiece> node)
        {
            var mc = node.FindPreviousMc() ?? vec3d_t.Zero;
            // NaN position components become 0 so later arithmetic stays finite.
            var position = new vec3d_t(double.IsNaN(mc.X) ? 0 : mc.X, double.IsNaN(mc.Y) ? 0 : mc.Y, double.IsNaN(mc.Z) ? 0 : mc.Z);
            var angles = new vec3d_t(FindPreviousAngleRadians(node, StringTable.CachedText155()) ?? default, FindPreviousAngleRadians(node, StringTable.CachedText156()) ?? default, FindPreviousAngle(node) ?? default);
            return new dvec3d_t(position, angles);
        }
        internal static PolarPairDef ParsePolarPair(JsonObject json) => PolarPairDef.FromDir(json[StringTable.OffsetSectionKey()]?.AsObject()?[StringTable.DirectionKey()]?.GetValue<string>());
        internal static double GetNormalAxisDeviation(JsonObject json, vec3d_t fallbackReference)
        {
            const int zIndex = 2;
            // A piece without a position contributes no deviation.
            if (!(json.GetMachineStateVec3d(StringTable.StateKey()) is vec3d_t position)) return 0;
            var reference = json.GetMachineStateVec3d(StringTable.ReferencePositionKey()) ?? fallbackReference;
            // The position is read on the polar pair's normal axis but always compared to the
            // reference's Z.
            var deviation = position[ParsePolarPair(json).NormalIndex] - reference[zIndex];
            if (!double.IsNaN(deviation)) return deviation;
            return 0;
        }
        internal static bool TryGetOffsetPositions(LazyLinkedListNode<SyntaxPiece> node, out vec3d_t previousPosition, out vec3d_t currentPosition)
        {
            previousPosition = default;
            currentPosition = default;
            var json = node.Value.JsonObject;
            // Any missing piece of data returns false with both outputs left at default.
            if (ReadVec3dState(json) is not vec3d_t state) return false;
            if (ReadOffsetVec3d(json) is not vec3d_t offset) return false;
            if (FindPreviousVec3d(node) is not vec3d_t previousOffset) return false;
            previousPosition = state + previousOffset;
            currentPosition = state + offset;
            return true;
        }
        internal static vec3d_t? ReadVec3dState(JsonObject json)
        {
            var state = json[StringTable.OffsetSectionKey()]?.AsObject()?[StringTable.OffsetStateKey()]?.AsObject();
            if (state is null) return null;
            // Absent components default to 0, so a partial offset state still yields a vector.
            return new vec3d_t(
                state.GetMachineStateDouble(StringTable.CachedText152()) ?? default,
                state.GetMachineStateDouble(StringTable.CachedText153()) ?? default,
                state.GetMachineStateDouble(StringTable.CachedText154()) ?? default);
        }
        internal static vec3d_t? ReadOffsetVec3d(JsonObject json)
            => json.GetMachineStateVec3d(StringTable.OffsetVectorKey());
        internal static vec3d_t? FindPreviousVec3d(LazyLinkedListNode<SyntaxPiece> node)
        {
            var previous = node.Previous;
            if (previous is null) return null;
            foreach (var item in previous.EnumerateBack())
            {
                var json = item.Value.JsonObject;
                // The search stops at the first earlier piece lacking the offset section, so only
                // an unbroken run of offset pieces is searched.
                if (json[StringTable.OffsetSectionKey()] is null) return null;
                if (ReadOffsetVec3d(json) is vec3d_t offset) return offset;
            }

            return null;
        }
    }
}
