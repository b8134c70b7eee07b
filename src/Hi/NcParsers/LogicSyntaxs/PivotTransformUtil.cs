using System.Text.Json.Nodes;
using DrameLio.Xyzabc;
using Hi.Common.Collections;
using Hi.Geom;
using Hi.NcParsers.Dependencys;
using Hi.NcParsers.Syntaxs;

namespace Hi.NcParsers.LogicSyntaxs
{
    /// <summary>Pivot transform (table rotation carried by the program frame) of the transform chain.</summary>
    public static class PivotTransformUtil
    {
        /// <summary>
        /// Rotary position (rad) at the end of the block: the block's machine A/B/C, otherwise the last
        /// one before it; an axis never set is NaN.
        /// </summary>
        public static vec3d_t ResolveEndpointAbc(LazyLinkedListNode<SyntaxPiece> node, IMachineAxisConfig axisConfig)
        {
            var mc = node.Value.JsonObject[McAbcSyntax.McKey] as JsonObject;
            double Axis(string axis)
            {
                if (axisConfig != null && !axisConfig.IsRotaryAxis(axis)) return double.NaN;
                double? deg = SoftNcUtil.GetMachineStateDouble(mc, axis) ?? RotaryAxisUtil.FindPreviousMcAxisDeg(node, axis);
                return deg is double d ? MathUtil.ToRad(d) : double.NaN;
            }
            return new vec3d_t(Axis(App.Localization.StringTable.CachedText155()), Axis(App.Localization.StringTable.CachedText156()), Axis(App.Localization.StringTable.CachedText157()));
        }

        /// <summary>
        /// Adds (or replaces) the dynamic pivot entry of the chain for the block's rotary position, so
        /// that program points follow the table rotation. Without kinematics nothing is added.
        /// </summary>
        public static void ComposePivotEntry(LazyLinkedListNode<SyntaxPiece> node, JsonObject json, List<INcDependency> ncDependencyList)
        {
            var kinematics = ncDependencyList?.OfType<IMachineKinematics>().FirstOrDefault();
            if (kinematics == null) return;
            var abc = ResolveEndpointAbc(node, ncDependencyList.OfType<IMachineAxisConfig>().FirstOrDefault());
            abc = new vec3d_t(double.IsNaN(abc.X) ? 0 : abc.X, double.IsNaN(abc.Y) ? 0 : abc.Y, double.IsNaN(abc.Z) ? 0 : abc.Z);
            TransformationUtil.AddOrReplaceTransform(json, TransformationUtil.PivotTransformSource, TransformationUtil.KindDynamic,
                TransformationUtil.MakePivotTransformMat(kinematics, abc));
        }
    }
}
