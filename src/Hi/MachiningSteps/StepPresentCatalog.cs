using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Hi.Milling.Engagements;

namespace Hi.MachiningSteps
{
    /// <summary> Catalog of keys, access by reflection and category detection for MachiningStep properties and values. </summary>
    public static class StepPresentCatalog
    {
        /// <summary> Prefix of keys that access spindle-side coordinates of the machine: MC.X,  MC.Y, MC.Z, MC.A, MC.C, MC.ωs, MC.XY, MC.XYZ, MC.U, MC.V, MC.W. </summary>
        public const string MachineCoordinateKeyPrefix = "MC.";

        /// <summary> Renamed built-in key of <see cref="MachiningStepExtensions.MachiningStateGeometry"/>. </summary>
        public const string MachiningStateGeometryKey = "MachiningStateGeometry";

        /// <summary> Renamed built-in key of <see cref="MachiningStepExtensions.MachiningState"/>. </summary>
        public const string MachiningStateKey = "MachiningState";

        /// <summary> Keys whose PresentAttribute marks them as categorical. </summary>
        public static IReadOnlyCollection<string> CategoricalKeys => Lazy_Values_Of_CategoricalKeys.Value;

        /// <summary> Keys backed by a public property of MachiningStep carrying a PresentAttribute. </summary>
        public static IReadOnlySet<string> NativeKeys => Lazy_Values_Of_NativeKeys.Value;

        /// <summary> Keys whose property carries a NeedsSpindleCapabilityAttribute, mapped to the spindle capability the key needs. </summary>
        public static IReadOnlyDictionary<string, SpindleCapabilityNeed> KeysNeedingSpindleCapability => Lazy_Values_Of_KeysNeedingSpindleCapability.Value;

        /// <summary> Built-in keys of the step-color tree providers: MachiningActRunner.StepColorTrees and LayerMillingEngagement.StepSubstractionColoringTree. </summary>
        public static IReadOnlySet<string> BuiltInStepColorTreeKeys => BuiltInStepColorTreeKeys_Values;

        /// <summary> Determines whether a key is built in: a machine-coordinate key, a native key, a renamed key or a built-in step-color tree key. </summary>
        public static bool IsBuiltInKey(string key)
        {
            return key != null && (
                key.StartsWith(MachineCoordinateKeyPrefix, System.StringComparison.Ordinal)
                || NativeKeys.Contains(key)
                || RenamedKeys.ContainsKey(key)
                || BuiltInStepColorTreeKeys.Contains(key));
        }

        /// <summary> Keys once removed from the model: workpiece-milling-group title, identifier and tool-life, plus a workpiece's tool-container drive spindle. </summary>
        public static IReadOnlySet<string> RetiredKeys => RetiredKeys_Values;

        /// <summary> Keys renamed in the model, mapping the once-used old key to its current key. </summary>
        public static IReadOnlyDictionary<string, string> RenamedKeys => RenamedKeys_Values;

        /// <summary> The current key a (possibly renamed) key denotes: the key itself when current, else the key a renamed key was renamed to. </summary>
        public static string CurrentKey(string key)
        {
            return key != null && RenamedKeys.TryGetValue(key, out string currentKey) ? currentKey : key;
        }

        /// <summary> Builds dictionary keys to access properties by reflection in <see cref="MachiningStep"/> class with their PresentAttribute. </summary>
        public static Dictionary<string, PropertyAccess<MachiningStep>> BuildNativeAccessDictionary()
        {
            Dictionary<string, PropertyAccess<MachiningStep>> presentValueDic = new();

            System.Reflection.PropertyInfo[] pInfos = typeof(MachiningStep).GetProperties();

            for (int i = 0; i < pInfos.Length; i++)
            {
                System.Reflection.PropertyInfo pInfo = pInfos[i];

                if (pInfo.GetCustomAttribute<PresentAttribute>() is PresentAttribute psa)
                {
                    psa.Name ??= pInfo.Name;
                    psa.ShortName ??= psa.Name;

                    System.Func<MachiningStep, double?> func = null;

                    if (pInfo.PropertyType == typeof(double)) func = xtp => xtp != null ? (double)pInfo.GetValue(xtp) : null;
                    else if (pInfo.PropertyType == typeof(double?)) func = xtp => xtp != null ? pInfo.GetValue(xtp) as double? : null;
                    else if (pInfo.PropertyType == typeof(int)) func = xtp => xtp != null ? (int)pInfo.GetValue(xtp) : null;
                    else if (pInfo.PropertyType == typeof(int?)) func = xtp => xtp != null ? pInfo.GetValue(xtp) as int? : null;
                    else if (pInfo.PropertyType == typeof(bool)) func = xtp => xtp != null ? (bool)pInfo.GetValue(xtp) ? 1.0 : 0.0 : null;
                    else if (pInfo.PropertyType == typeof(bool?)) func = xtp => xtp != null ? (bool?)pInfo.GetValue(xtp) is bool vlu ? (vlu ? 1.0 : 0.0) : null : null;
                    else if (pInfo.PropertyType.IsEnum || (System.Nullable.GetUnderlyingType(pInfo.PropertyType)?.IsEnum ?? false))
                        func = xtp => xtp != null && pInfo.GetValue(xtp) is object enumValue ? System.Convert.ToInt32(enumValue) : null;

                    if (func != null)
                        presentValueDic[pInfo.Name] = new PropertyAccess<MachiningStep>(psa, func);

                    else if (pInfo.PropertyType == typeof(Hi.Geom.vec3d_t)
                        || System.Nullable.GetUnderlyingType(pInfo.PropertyType) == typeof(Hi.Geom.vec3d_t))
                    {
                        for (int xi = 0; xi < 3; xi++)
                        {
                            int componentIndex = xi;
                            string suffix = "." + System.Convert.ToChar('X' + xi);
                            func = (d) => d != null && pInfo.GetValue(d) is Hi.Geom.vec3d_t pv ? pv.At(componentIndex) : null;
                            PresentAttribute componentPsa = new(psa) { Name = psa.Name + suffix, ShortName = psa.ShortName + suffix };
                            presentValueDic.TryAdd(pInfo.Name + suffix, new PropertyAccess<MachiningStep>(componentPsa, func));
                        }
                    }
                    else if (pInfo.PropertyType == typeof(Hi.Geom.dvec3d_t)
                        || System.Nullable.GetUnderlyingType(pInfo.PropertyType) == typeof(Hi.Geom.dvec3d_t))
                    {
                        for (int xi = 0; xi < 3; xi++)
                        {
                            int componentIndex = xi;
                            string toolPointSuffix = "." + System.Convert.ToChar('X' + xi);

                            func = (d) => d != null && pInfo.GetValue(d) is Hi.Geom.dvec3d_t pv ? pv.Point.At(componentIndex) : null;
                            PresentAttribute toolPointPsa = new(psa) { Name = psa.Name + toolPointSuffix, ShortName = psa.ShortName + toolPointSuffix };

                            presentValueDic.TryAdd(pInfo.Name + toolPointSuffix, new PropertyAccess<MachiningStep>(toolPointPsa, func));

                            string toolAxisSuffix = "." + System.Convert.ToChar('I' + xi);

                            func = (d) => d != null && pInfo.GetValue(d) is Hi.Geom.dvec3d_t pv ? pv.Normal.At(componentIndex) : null;
                            PresentAttribute toolAxisPsa = new(psa) { Name = psa.Name + toolAxisSuffix, ShortName = psa.ShortName + toolAxisSuffix };

                            presentValueDic.TryAdd(pInfo.Name + toolAxisSuffix, new PropertyAccess<MachiningStep>(toolAxisPsa, func));
                        }
                    }
                    else
                    {
                        presentValueDic.TryAdd(pInfo.Name, new PropertyAccess<MachiningStep>(psa, d => d != null ? pInfo.GetValue(d) : null));
                    }
                }
            }

            foreach (KeyValuePair<string, System.Func<Hi.MachiningProcs.StepPhysicsChannelReader, MachiningStep, double>> read
                in Hi.MachiningProcs.StepPhysicsChannelReader.ResidentReads)
            {
                (string key, System.Func<Hi.MachiningProcs.StepPhysicsChannelReader, MachiningStep, double> channelRead) = read;

                if (presentValueDic.TryGetValue(key, out PropertyAccess<MachiningStep> access))
                {
                    access.ResidentQuantityFunc = s => s?.Host?.MachiningActRunner?.StepPhysicsChannelReader is Hi.MachiningProcs.StepPhysicsChannelReader reader && reader.IsHeld(s)
                        ? channelRead(reader, s)
                        : (double?)null;
                }
            }

            return presentValueDic;
        }

        static readonly System.Lazy<IReadOnlyCollection<string>> Lazy_Values_Of_CategoricalKeys = new(() =>
            BuildNativeAccessDictionary().Where(d => d.Value.PresentAttribute.IsCategorical).Select(d => d.Key).ToHashSet());

        static readonly System.Lazy<IReadOnlySet<string>> Lazy_Values_Of_NativeKeys = new(
            () => BuildNativeAccessDictionary().Keys.ToHashSet());

        static readonly System.Lazy<IReadOnlyDictionary<string, SpindleCapabilityNeed>> Lazy_Values_Of_KeysNeedingSpindleCapability = new(() =>
        {
            List<string> keys = BuildNativeAccessDictionary().Keys.ToList();

            Dictionary<string, SpindleCapabilityNeed> needs = new(System.StringComparer.Ordinal);

            foreach (System.Reflection.PropertyInfo pInfo in typeof(MachiningStep).GetProperties())
            {
                if (pInfo.GetCustomAttribute<PresentAttribute>() == null)
                    continue;

                NeedsSpindleCapabilityAttribute needAttribute = pInfo.GetCustomAttribute<NeedsSpindleCapabilityAttribute>();

                if (needAttribute == null)
                    continue;

                foreach (string key in keys)
                    if (key == pInfo.Name || key.StartsWith(pInfo.Name + ".", System.StringComparison.Ordinal))
                        needs[key] = needAttribute.Need;
            }

            return needs;
        });

        static readonly IReadOnlySet<string> BuiltInStepColorTreeKeys_Values = new HashSet<string>(System.StringComparer.Ordinal)
        {
            Hi.MachiningProcs.MachiningActRunner.StepRoughColorTreesKey,                 // MachiningActRunner.StepColorTrees
            LayerMillingMotionEngagement.StepSubstractionColoringTreeKey,                // LayerMillingMotionEngagement.StepSubstractionColoringTree
        };

        static readonly IReadOnlySet<string> RetiredKeys_Values = new HashSet<string>(System.StringComparer.Ordinal)
        {
            MachiningStepExtensions.TitleKey_1,                       // keys of the removed workpiece milling group
            MachiningStepExtensions.IdentifierKey,
            MachiningStepExtensions.FiniteToolLifeKey,
            StepRoughMilling.CarrierToolMillingSpindleIndexKey,       // key of the removed workpiece tool-container drive spindle
        };

        static readonly IReadOnlyDictionary<string, string> RenamedKeys_Values = new Dictionary<string, string>(System.StringComparer.Ordinal)
        {
            // The prefix “Cutting” of the milling engagement properties was dropped:
            [LayerMillingProcessor.RawMaterialCuttingComponentsKey] = LayerMillingProcessor.RawMaterialComponentsKey,
            [LayerMillingProcessor.RawMaterialReducingComponentsKey] = LayerMillingProcessor.RawMaterialResidualComponentsKey,
            [LayerMillingProcessor.GapCuttingComponentsKey] = LayerMillingProcessor.GapComponentsKey,
            [LayerMillingProcessor.GapCuttingResidualPortionKey] = LayerMillingProcessor.GapResidualPortionKey,

            [MachiningStepExtensions.ToolPositionAtStartOfPassKey + ".Position"] = MachiningStepExtensions.ToolPositionAtStartOfPassKey + ".X",
            [MachiningStepExtensions.ToolPositionAtEndOfPassKey + ".Position"] = MachiningStepExtensions.ToolPositionAtEndOfPassKey + ".X",
            [MachiningStepExtensions.ToolPositionAtPassContactKey + ".Position"] = MachiningStepExtensions.ToolPositionAtPassContactKey + ".X",
        };
    }
}
