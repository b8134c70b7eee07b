/*
 * Derives a unit direction in the plane perpendicular to a chosen axis for motion segments of a
 * parsed program, searching backward or forward through linked syntax nodes for the nearest
 * segment that yields one. Each segment's JSON motion entry is resolved either as a circular move,
 * reading a centre and a rotation sense, or as a straight move from a start point to the node's
 * end position; the axis component is zeroed first in both cases. The backward search also looks
 * inside grouped item arrays and recovers missing start points from earlier positions or the last
 * program XYZ. The forward search stops at group nodes, at a caller-supplied predicate and at one
 * further marker key.
 */
using App.Localization;
using Hi.Common.Collections;
using Hi.Geom;
using Hi.NcParsers;
using Hi.NcParsers.LogicSyntaxs;
using Hi.NcParsers.Syntaxs;
using System;
using System.Text.Json.Nodes;
namespace App.Motion
{
    static class PlaneNormalUtil
    {
        /// <summary>
        /// Crosses the vector built from axis with vec, with the axis vector first, so the result
        /// is perpendicular to both; swapping the operands would flip its sign.
        /// </summary>
        public static vec3d_t CrossWithAxis(vec3d_t vec, int axis)
        {
            return new vec3d_t(axis, 1, 0, 0).GetCross(vec);
        }
        /// <summary>
        /// Zeroes the component at index axis, which projects vec onto the plane perpendicular to
        /// that axis.
        /// </summary>
        public static vec3d_t ZeroComponent(vec3d_t vec, int axis)
        {
            return new vec3d_t(vec) { [axis] = 0 };
        }
        public static vec3d_t? TryComputeSignedNormal(vec3d_t center, vec3d_t point, bool positiveSense, int axis)
        {
            // The leading value's sign follows positiveSense, so the two senses give opposite
            // results for the same point.
            var axisDir = new vec3d_t(axis, positiveSense ? 1 : -1, 0, 0);
            var radial = ZeroComponent(point - center, axis);
            // A squared-length limit of 1e-18 equals a length of 1e-9, the same limit
            // TryGetNormalizedDirection uses. A point on the centre, or directly along the axis
            // from it, therefore gives null instead of normalizing a zero vector.
            if (radial.LengthSquare < 1e-18)
            {
                return null;
            }
            // The cross of axisDir with the in-plane radius is perpendicular to that radius.
            return axisDir.GetCross(radial).GetNormalized();
        }
        /// <summary>
        /// Returns the unit in-plane direction from start to end. For example, if end−start is
        /// (3,4,7) and the 7 sits at index axis, zeroing gives (3,4,0), length 5, so the result is
        /// (0.6,0.8,0).
        /// </summary>
        public static vec3d_t? TryGetNormalizedDirection(vec3d_t start, vec3d_t end, int axis)
        {
            var direction = ZeroComponent(end - start, axis);
            // The check is written as a negated greater-than so that a NaN length also yields
            // null, not just lengths at or below 1e-9.
            if (!(direction.Length > 1e-9))
            {
                return null;
            }
            return direction.GetNormalized();
        }
        /// <summary>
        /// Picks the method by the motion entry's kind. The matched kind reads a centre and a sense
        /// from motionJson and uses the radius at end or at start, as useEnd selects. Every other
        /// kind is a straight move from start to end, where useEnd has no effect.
        /// </summary>
        public static vec3d_t? TryResolveSegmentNormal(JsonObject motionJson, vec3d_t start, vec3d_t end, bool useEnd, int axis)
        {
            if (motionJson[StringTable.CachedText295()]?.GetValue<string>() == StringTable.Em())
            {
                // A missing centre gives null here; it does not fall back to the straight-line
                // direction.
                if (SoftNcUtil.GetMachineStateVec3d(motionJson, StringTable.Eq()) is not { } center)
                {
                    return null;
                }
                // A missing sense defaults to false, which flips the sign in
                // TryComputeSignedNormal.
                var positiveSense = motionJson[StringTable.ER()]?.GetValue<bool>() ?? false;
                return TryComputeSignedNormal(center, useEnd ? end : start, positiveSense, axis);
            }
            return TryGetNormalizedDirection(start, end, axis);
        }
        /// <summary>
        /// Walks backward starting at the node before node and returns the direction at the end of
        /// the nearest segment that resolves. Nodes that fail to resolve are skipped, so null comes
        /// back only once the walk runs out of nodes.
        /// </summary>
        public static vec3d_t? TryFindPreviousNormal(
            LazyLinkedListNode<SyntaxPiece> node,
            int axis)
        {
            var previous = node.Previous;
            if (previous == null)
            {
                return null;
            }
            foreach (var current in previous.EnumerateBack())
            {
                var json = current.Value.JsonObject;
                var groupJson = json[StringTable.Es()]?.AsObject();
                if (groupJson != null)
                {
                    // A grouped node is judged only by its items. If none of them resolves, the
                    // search moves to earlier nodes without looking at this node's own motion
                    // entry.
                    if (TryFindNormalInGroup(current, groupJson, axis) is not { } groupNormal)
                    {
                        continue;
                    }
                    return groupNormal;
                }
                if (json[StringTable.CachedText294()]?.AsObject() is not { } motionJson)
                {
                    continue;
                }
                if (SoftNcUtil.GetMachineStateVec3d(json, StringTable.Fq()) is not { } endPoint)
                {
                    continue;
                }
                vec3d_t startPoint;
                // A straight move needs a start point: the nearest earlier position
                // TryFindPrecedingNormal accepts, or else what ProgramXyzUtil.GetLastProgramXyz
                // gives for current.
                if (motionJson[StringTable.CachedText295()]?.GetValue<string>() != StringTable.Em())
                {
                    var precedingPoint = TryFindPrecedingNormal(current);
                    var resolvedPoint = precedingPoint ?? ProgramXyzUtil.GetLastProgramXyz(current);
                    startPoint = resolvedPoint;
                }
                else
                {
                    // With useEnd true, a circular segment uses only the end point's radius, so
                    // the start is set to the end and the lookup is skipped.
                    startPoint = endPoint;
                }
                if (TryResolveSegmentNormal(motionJson, startPoint, endPoint, true, axis) is not { } normal)
                {
                    continue;
                }
                return normal;
            }
            return null;
        }
        /// <summary>
        /// Walks forward from node.Next and returns the direction at the start of the first later
        /// segment that resolves. The caller's start is used for both straight and circular cases,
        /// with useEnd false.
        /// </summary>
        public static vec3d_t? TryFindNextNormal(
            LazyLinkedListNode<SyntaxPiece> node,
            vec3d_t start,
            int axis,
            Func<JsonObject, bool> stopsAt)
        {
            for (var current = node.Next; current != null; current = current.Next)
            {
                var json = current.Value.JsonObject;
                // The search gives up rather than skipping at a node with this key, at any node
                // stopsAt accepts (stopsAt may be null), and at any grouped node, so the result
                // never comes from beyond them.
                if (json[StringTable.CachedText204()] != null)
                {
                    return null;
                }
                if (stopsAt != null && stopsAt(json))
                {
                    return null;
                }
                if (json[StringTable.Es()] != null)
                {
                    return null;
                }
                // Nodes without a motion entry or a position, and segments with zero in-plane
                // length, are passed over.
                if (json[StringTable.CachedText294()]?.AsObject() is not { } motionJson)
                {
                    continue;
                }
                if (SoftNcUtil.GetMachineStateVec3d(json, StringTable.Fq()) is not { } endPoint)
                {
                    continue;
                }
                if (TryResolveSegmentNormal(motionJson, start, endPoint, false, axis) is not { } normal)
                {
                    continue;
                }
                return normal;
            }
            return null;
        }
        /// <summary>
        /// Returns a position, not a direction: the position of the nearest earlier node whose
        /// position marker is not the rejected value.
        /// </summary>
        public static vec3d_t? TryFindPrecedingNormal(
            LazyLinkedListNode<SyntaxPiece> node)
        {
            var previous = node.Previous;
            if (previous == null)
            {
                return null;
            }
            foreach (var current in previous.EnumerateBack())
            {
                var json = current.Value.JsonObject;
                var state = json[StringTable.FV()]?.AsObject()
                   ?[StringTable.Fv()]
                   ?.GetValue<string>();
                // Every node visited must carry this state field. The first one that lacks it, or
                // holds the stop value, ends the whole search with null.
                if (state == null || state == StringTable.FW())
                {
                    return null;
                }
                var positionJson = json[StringTable.Fq()]?.AsObject();
                // A position is taken only when its marker differs from the rejected value. Nodes
                // without a position section, or with a rejected one, are skipped.
                if (positionJson != null
                    && positionJson[StringTable.em()]
                       ?.GetValue<string>()
                    != StringTable.Fw())
                {
                    if (SoftNcUtil.GetMachineStateVec3d(json, StringTable.Fq()) is
                        { } position)
                    {
                        return position;
                    }
                }
            }
            return null;
        }
        /// <summary>
        /// Scans the group's item array from last to first and returns the direction at the end of
        /// the latest item that resolves. Non-object items and items lacking a motion entry or a
        /// position are skipped.
        /// </summary>
        private static vec3d_t? TryFindNormalInGroup(
            LazyLinkedListNode<SyntaxPiece> node,
            JsonObject groupJson,
            int axis)
        {
            if (groupJson[StringTable.FQ()] is not JsonArray items)
            {
                return null;
            }
            for (var index = items.Count - 1; index >= 0; --index)
            {
                if (items[index] is not JsonObject item)
                {
                    continue;
                }
                if (item[StringTable.CachedText294()]?.AsObject() is not { } motionJson)
                {
                    continue;
                }
                if (GetPosition(item) is not { } endPoint)
                {
                    continue;
                }
                if (motionJson[StringTable.CachedText295()]?.GetValue<string>() == StringTable.Em())
                {
                    // Unlike TryResolveSegmentNormal, the centre and sense are read from the item
                    // itself rather than from its motion entry, and the end point's radius is
                    // used.
                    if (SoftNcUtil.GetMachineStateVec3d(item, StringTable.Eq()) is
                        not { } center)
                    {
                        continue;
                    }
                    var positiveSense = item[StringTable.ER()]?.GetValue<bool>() ?? false;
                    if (!(TryComputeSignedNormal(center, endPoint, positiveSense, axis) is { } arcNormal))
                    {
                        continue;
                    }
                    return arcNormal;
                }
                // The start of a straight item is the position of the nearest earlier item that
                // has a motion entry. An earlier motion item without a position leaves startPoint
                // empty, so the loop keeps going back.
                vec3d_t? startPoint = null;
                for (var prior = index - 1; prior >= 0 && !startPoint.HasValue; --prior)
                {
                    if (items[prior] is JsonObject { } priorItem && priorItem[StringTable.CachedText294()] != null)
                    {
                        startPoint = GetPosition(priorItem);
                    }
                }
                var fallbackPoint = startPoint.GetValueOrDefault();
                // When no earlier item supplies a start, the last program XYZ for the group's own
                // node is used instead.
                if (!startPoint.HasValue)
                {
                    fallbackPoint = ProgramXyzUtil.GetLastProgramXyz(node);
                    startPoint = fallbackPoint;
                }
                // A zero-length move continues to the next earlier item rather than ending the
                // search.
                if (TryGetNormalizedDirection(startPoint.Value, endPoint, axis) is not { } lineNormal)
                {
                    continue;
                }
                return lineNormal;
            }
            return null;
        }
        /// <summary>
        /// Prefers the position under the first key and uses the second key only when the first
        /// yields nothing.
        /// </summary>
        private static vec3d_t? GetPosition(JsonObject json)
        {
            return SoftNcUtil.GetMachineStateVec3d(json, StringTable.EO())
                ?? SoftNcUtil.GetMachineStateVec3d(json, StringTable.Fq());
        }
    }
}
