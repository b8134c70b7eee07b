/*
 * Builds and rewrites the motion JSON of sentences. WriteMotionSentence swaps a sentence's
 * CachedText294 block for a MotionKey object that holds a motion name and an argument array, and
 * sets the target coordinate. Before doing so, it copies up to three machine-state values from the
 * sentence's MachiningXyzKey object into the first argument that carries its own CachedText294
 * block. The Build*Node methods create standalone argument objects. Point and feed nodes hold a
 * target plus a CachedText294 block tagged with PointInterpolationName. Speed, spindle and angle
 * nodes each wrap one value inside a group object.
 */
using Hi.Geom;
using Hi.NcParsers;
using DrameLio;
using System.Text.Json.Nodes;
using App.Localization;

namespace App.Motion
{
    internal static class MotionJsonBuilder
    {
        /// <summary>
        /// Only these three keys are copied, and they are copied in this order.
        /// </summary>
        private static readonly string[] MachineStateKeys =
        {
            StringTable.CachedText155(),
            StringTable.CachedText156(),
            StringTable.CachedText157(),
        };

        /// <summary>
        /// 以运动名称与参数数组替换句中的运动块，并写入目标坐标。
        /// </summary>
        internal static void WriteMotionSentence(JsonObject json, string motionName, JsonArray motionArgs, vec3d_t target)
        {
            // Removing this block leaves the sentence with only the new MotionKey object
            // describing its motion.
            json.Remove(StringTable.CachedText294());
            CopyMachineStateToArgs(json, motionArgs);
            json[StringTable.MotionKey()] = new JsonObject
            {
                [StringTable.MotionNameKey()] = motionName,
                [StringTable.MotionArgsKey()] = motionArgs,
            };
            SoftNcUtil.SetVec3d(json, StringTable.TargetXyzKey(), target);
        }

        /// <summary>
        /// 把句中的机床状态值复制到首个带运动块的参数中。
        /// </summary>
        private static void CopyMachineStateToArgs(JsonObject json, JsonArray motionArgs)
        {
            // The MachineStateKey entry only gates the copy; the values themselves are read from
            // the MachiningXyzKey object.
            if (json[StringTable.MachineStateKey()] is not JsonObject) return;

            // AsObject throws if this entry exists but is not a JSON object.
            var machiningXyz = json[StringTable.MachiningXyzKey()]?.AsObject();
            if (machiningXyz == null) return;

            // Only the first argument whose CachedText294 entry is an object receives values;
            // later arguments are left untouched, and nothing is copied if none qualifies.
            JsonObject carrierArg = null;
            foreach (var node in motionArgs)
            {
                if (node is JsonObject arg && arg[StringTable.CachedText294()] is JsonObject)
                {
                    carrierArg = arg;
                    break;
                }
            }
            if (carrierArg == null) return;

            JsonObject targetState = null;
            foreach (var key in MachineStateKeys)
            {
                var value = SoftNcUtil.GetMachineStateDouble(machiningXyz, key);
                if (!value.HasValue) continue;

                // The target object is found or created lazily, so the carrier gains no
                // MachiningXyzKey entry when none of the three values is present. An existing
                // object keeps its other keys, and matching keys are overwritten.
                if (targetState == null)
                {
                    targetState = carrierArg[StringTable.MachiningXyzKey()]?.AsObject();
                    if (targetState == null)
                    {
                        targetState = new JsonObject();
                        carrierArg[StringTable.MachiningXyzKey()] = targetState;
                    }
                }
                targetState[key] = value.Value;
            }
        }

        /// <summary>
        /// This differs from BuildFeedNode only by carrying PointFlagKey = true in place of a
        /// FeedKey value.
        /// </summary>
        internal static JsonObject BuildPointNode(double x, double y, double z)
        {
            var json = new JsonObject();
            SoftNcUtil.SetVec3d(json, StringTable.TargetXyzKey(), new vec3d_t(x, y, z));
            json[StringTable.CachedText294()] = new JsonObject
            {
                [StringTable.CachedText295()] = StringTable.PointInterpolationName(),
                [StringTable.PointFlagKey()] = true,
            };
            return json;
        }

        internal static JsonObject BuildFeedNode(double x, double y, double z, double feed)
        {
            var json = new JsonObject();
            SoftNcUtil.SetVec3d(json, StringTable.TargetXyzKey(), new vec3d_t(x, y, z));
            json[StringTable.CachedText294()] = new JsonObject
            {
                [StringTable.CachedText295()] = StringTable.PointInterpolationName(),
                [StringTable.FeedKey()] = feed,
            };
            return json;
        }

        internal static JsonObject BuildSpeedNode(double speed)
        {
            return new JsonObject
            {
                [StringTable.SpeedGroupKey()] = new JsonObject { [StringTable.SpeedValueKey()] = speed },
            };
        }

        /// <summary>
        /// The enum member name is stored as a string.
        /// </summary>
        internal static JsonObject BuildSpindleNode(SpindleDirection direction)
        {
            return new JsonObject
            {
                [StringTable.SpindleGroupKey()] = new JsonObject { [StringTable.SpindleDirectionKey()] = direction.ToString() },
            };
        }

        internal static JsonObject BuildAngleNode(double angle)
        {
            return new JsonObject
            {
                [StringTable.AngleGroupKey()] = new JsonObject { [StringTable.AngleValueKey()] = angle },
            };
        }
    }
}
