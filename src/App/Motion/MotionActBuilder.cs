/*
 * Turns a JSON array of motion-related entries from one parsed NC syntax piece into a lazy
 * sequence of machine acts: linear or spiral contours, rapid and feedrate mode changes, dwell
 * delays, and spindle direction, speed and orientation. Build walks the entries in order and sends
 * each one to a single branch, and motion entries pass through BuildMotion to BuildLinear or
 * BuildSpiral. The current machine position, the rapid-or-feed mode and the last feedrate are
 * locals of Build, shared by ref across entries, so mode acts are emitted only when they change.
 */
using App.Localization;
using Hi.Common;
using Hi.Common.Collections;
using Hi.Geom;
using Hi.NcParsers;
using Hi.NcParsers.Dependencys;
using Hi.NcParsers.LogicSyntaxs;
using Hi.NcParsers.Semantics;
using Hi.NcParsers.Syntaxs;
using DrameLio;
using DrameLio.Acts;
using DrameLio.Xyzabc;
using System.Text.Json.Nodes;

namespace App.Motion
{
    internal static class MotionActBuilder
    {
        /// <summary>
        /// Iterates lazily, so acts are produced only as the caller enumerates them; previousMc
        /// seeds the position that the first motion starts from.
        /// </summary>
        internal static IEnumerable<IAct> Build(
            JsonArray jsonArray,
            LazyLinkedListNode<SyntaxPiece> syntaxPieceNode,
            dvec3d_t previousMc,
            IRapidFeedrateConfig? rapidFeedrateConfig,
            NcDiagnosticProgress ncDiagnosticProgress,
            IMachineAxisConfig? machineAxisConfig = null,
            IMachineKinematics? machineKinematics = null)
        {
            var jo = syntaxPieceNode.Value.JsonObject;
            var carrier = syntaxPieceNode.Value;
            dvec3d_t? current = previousMc;
            // Null means no mode has been emitted yet, so the first motion always emits either an
            // ActRapid or an ActFeedrate.
            bool? rapidState = null;
            double currentFeedrate = 0d;

            foreach (var node in jsonArray)
            {
                // Array elements that are not JSON objects are skipped without producing any act.
                if (node is not JsonObject entry)
                    continue;

                // Motion step
                if (entry[StringTable.CachedText294()]?.AsObject() is { } motion)
                {
                    // A missing feedrate becomes 0, which BuildLinear treats as a rapid move.
                    var feedrate = SoftNcUtil.GetParsedDouble(motion, SyntaxQuery.CircularMotionSyntaxQuery.KeysFlat[1], carrier, ncDiagnosticProgress).GetValueOrDefault();
                    foreach (var act in BuildMotion(
                        motion, entry, syntaxPieceNode, ref current, ref rapidState, ref currentFeedrate,
                        rapidFeedrateConfig, feedrate, machineAxisConfig, machineKinematics, carrier, ncDiagnosticProgress))
                        yield return act;
                    // Every branch ends with continue, so an entry that holds several of these
                    // keys yields acts only for the first matching branch, in the order motion,
                    // dwell, spindle, orientation.
                    continue;
                }

                // Dwell
                if (entry[StringTable.SpeedGroupKey()] as JsonObject is { } dwell)
                {
                    var seconds = SoftNcUtil.GetParsedDouble(dwell, StringTable.SpeedValueKey(), carrier, ncDiagnosticProgress).GetValueOrDefault();
                    // A missing, zero or negative dwell time produces no delay.
                    if (seconds > 0)
                        yield return new ActDelay(TimeSpan.FromSeconds(seconds));
                    continue;
                }

                // Spindle direction, followed by spindle speed while running
                if (entry[StringTable.SpindleKey()] as JsonObject is { } spindle)
                {
                    var directionText = spindle[StringTable.SpindleDirectionKey()]?.GetValue<string>();
                    // A missing or unparseable direction skips the entry entirely, including any
                    // speed.
                    if (directionText == null || !Enum.TryParse<SpindleDirection>(directionText, out var spindleDir))
                        continue;

                    yield return new ActSpindleDirection(spindleDir);

                    if (spindleDir == SpindleDirection.Stopped)
                        continue;

                    // The speed is read from the whole piece object jo rather than from this
                    // entry, and only a positive value is emitted.
                    if (RapidMotionMath.ReadParsedRate(jo, carrier, ncDiagnosticProgress) is { } r && r > 0)
                        yield return new ActSpindleSpeed { SpindleSpeed_rpm = r };
                    continue;
                }

                // Spindle orientation
                if (entry[StringTable.SpindleOrientationKey()] as JsonObject is { } orientation)
                {
                    var angle = SoftNcUtil.GetParsedDouble(orientation, StringTable.OrientationAngleKey(), carrier, ncDiagnosticProgress).GetValueOrDefault();
                    // The spindle is stopped before orienting, so orientation always follows a
                    // Stopped direction act.
                    yield return new ActSpindleDirection(SpindleDirection.Stopped);
                    yield return new ActSpindleOrientation { Angle_deg = angle };
                }
            }
        }

        /// <summary>
        /// Returns a List rather than yielding because C# iterator methods cannot take ref
        /// parameters, and the shared state must be updated in place.
        /// </summary>
        private static List<IAct> BuildMotion(
            JsonObject motion,
            JsonObject entry,
            LazyLinkedListNode<SyntaxPiece> syntaxPieceNode,
            ref dvec3d_t? current,
            ref bool? rapidState,
            ref double currentFeedrate,
            IRapidFeedrateConfig? rapidFeedrateConfig,
            double feedrate,
            IMachineAxisConfig? machineAxisConfig,
            IMachineKinematics? machineKinematics,
            ISentenceCarrier carrier,
            NcDiagnosticProgress ncDiagnosticProgress)
        {
            // An entry whose coordinate kind matches the spiral key goes to BuildSpiral;
            // everything else, including a missing kind, is treated as linear.
            if (motion[SyntaxQuery.TargetCoordinateSyntaxQuery.KeysFlat[0]]?.GetValue<string>() == SyntaxQuery.TargetCoordinateSyntaxQuery.KeysFlat[2])
            {
                return BuildSpiral(entry, syntaxPieceNode, ref current, ref rapidState, ref currentFeedrate, feedrate, machineAxisConfig, carrier, ncDiagnosticProgress);
            }

            return BuildLinear(entry, ref current, ref rapidState, ref currentFeedrate, rapidFeedrateConfig, feedrate, machineKinematics, carrier, ncDiagnosticProgress);
        }

        private static List<IAct> BuildLinear(
            JsonObject jo,
            ref dvec3d_t? current,
            ref bool? rapidState,
            ref double currentFeedrate,
            IRapidFeedrateConfig? rapidFeedrateConfig,
            double feedrate,
            IMachineKinematics? machineKinematics,
            ISentenceCarrier carrier,
            NcDiagnosticProgress ncDiagnosticProgress)
        {
            var actList = new List<IAct>();

            // Without a readable target the position stays unchanged and nothing is emitted.
            if (ProgramXyzUtil.ReadMcXyzabc(jo) is not { } next)
                return actList;

            var target = RapidMotionMath.FillNaNComponents(current, next);

            // A normal with any non-NaN component selects the combined position-and-orientation
            // path for both the distance and the contour type.
            var hasNormal = !double.IsNaN(next.Normal.X) || !double.IsNaN(next.Normal.Y) || !double.IsNaN(next.Normal.Z);

            if (current is not { } from)
            {
                // With no known start, the target only seeds the position, and no move is emitted.
                current = target;
                return actList;
            }

            var distance = hasNormal ? RapidMotionMath.CombinedDistance(from, target) : RapidMotionMath.LinearDistance(from.Point, target.Point);

            // A zero-length move still advances the position but emits no mode or contour act.
            if (distance <= 0)
            {
                current = target;
                return actList;
            }

            TimeSpan duration;

            if (feedrate <= 0)
            {
                duration = hasNormal
                    ? RapidMotionMath.RapidDuration(from, target, rapidFeedrateConfig)
                    : RapidMotionMath.LinearRapidDuration(from.Point, target.Point, rapidFeedrateConfig);

                // A non-positive rapid duration emits nothing, which also keeps the speed division
                // below from dividing by zero.
                if (duration <= TimeSpan.Zero)
                {
                    current = target;
                    return actList;
                }

                if (rapidState != true)
                {
                    // Average rapid speed, for example a distance of 30 covered in 3 seconds gives
                    // ActRapid(10); it is emitted only when switching into rapid mode.
                    var rapidSpeed = distance / duration.TotalSeconds;
                    actList.Add(new ActRapid(rapidSpeed));
                    rapidState = true;
                }
            }
            else
            {
                // For example, a distance of 10 at feedrate 5 gives a duration of 2 seconds.
                duration = TimeSpan.FromSeconds(distance / feedrate);

                // A feedrate act is emitted on leaving rapid or unknown mode or on a feedrate
                // change, so consecutive moves at the same feedrate share one ActFeedrate.
                if (rapidState != false || currentFeedrate != feedrate)
                {
                    actList.Add(new ActFeedrate(feedrate));
                    rapidState = false;
                    currentFeedrate = feedrate;
                }
            }

            if (hasNormal)
            {
                actList.Add(new ActMcXyzabcLinearContour(new SeqPair<dvec3d_t>(from, target), duration, machineKinematics));
            }
            else
            {
                actList.Add(new ActMcXyzLinearContour(new SeqPair<vec3d_t>(from.Point, target.Point), duration));
            }

            current = target;
            return actList;
        }

        private static List<IAct> BuildSpiral(
            JsonObject jo,
            LazyLinkedListNode<SyntaxPiece> syntaxPieceNode,
            ref dvec3d_t? current,
            ref bool? rapidState,
            ref double currentFeedrate,
            double feedrate,
            IMachineAxisConfig? machineAxisConfig,
            ISentenceCarrier carrier,
            NcDiagnosticProgress ncDiagnosticProgress)
        {
            var actList = new List<IAct>();

            // A missing or all-NaN center returns no acts and leaves the position unchanged.
            if (SoftNcUtil.GetVec3d(jo, SyntaxQuery.CircularMotionSyntaxQuery.KeysFlat[2], carrier, ncDiagnosticProgress) is not { } centerPoint
                || centerPoint.IsAllNaN)
                return actList;

            var startPoint = SoftNcUtil.GetVec3d(jo, SyntaxQuery.CircularMotionSyntaxQuery.KeysFlat[3], carrier, ncDiagnosticProgress);
            var endPoint = SoftNcUtil.GetVec3d(jo, SyntaxQuery.CircularMotionSyntaxQuery.KeysFlat[4], carrier, ncDiagnosticProgress);
            if (!startPoint.HasValue || !endPoint.HasValue)
                return actList;

            // The normal comes from the entry's machine coordinates when present; otherwise it
            // stays NaN and the contour carries no orientation.
            var normal = ProgramXyzUtil.ReadMcXyzabc(jo) is { } mc ? mc.Normal : vec3d_t.NaN;
            var hasNormal = !double.IsNaN(normal.X) || !double.IsNaN(normal.Y) || !double.IsNaN(normal.Z);

            var target = RapidMotionMath.FillNaNComponents(current, new dvec3d_t(endPoint.Value, hasNormal ? normal : vec3d_t.NaN));

            var act = RapidMotionMath.CreateSpiralContour(
                jo, startPoint.Value, endPoint.Value, feedrate, syntaxPieceNode, machineAxisConfig,
                carrier, ncDiagnosticProgress, hasNormal ? target.Normal : (vec3d_t?)null);

            // When no contour can be built, the position still advances to the arc end, but no
            // feedrate act is emitted.
            if (act == null)
            {
                current = target;
                return actList;
            }

            // This uses the same change rule as linear moves, and the state is shared with them,
            // so a feed arc after a feed line at the same feedrate emits no new ActFeedrate.
            if (rapidState != false || currentFeedrate != feedrate)
            {
                actList.Add(new ActFeedrate(feedrate));
                rapidState = false;
                currentFeedrate = feedrate;
            }

            actList.Add(act);
            current = target;
            return actList;
        }
    }
}
