/*
 * Computes 64-bit fingerprints of the physics inputs of a machining run: the tool, cutting
 * parameters, workpiece material and equipment environment. Each public method reads its inputs
 * through try/catch so that a throwing getter becomes null or false. It then passes a writer
 * lambda to Fold, which creates a fresh Fnv1aHasher, lets the writer mix values in a fixed order,
 * and returns the hash. Null parts are mixed as null markers, so every value keeps its position in
 * the sequence. OfEnvironment folds the spindle capability first and mixes that sub-hash into the
 * environment hash.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using App.Selection;
using Hi.Geom;
using NormeTo;
using Hi.Milling;
using Hi.Milling.Cutters;
using TalvoVan.Topo;
using Hi.Milling.FluteContours;
using NormeTo.MachiningEquipmentUtils;
using Hi.MillingForces.Fittings;
using Hi.MillingForces.ProfileMillingParas;
using Hi.Physics;
using Hi.Milling.MillingTools;
using Hi.NcMech.Workpieces;

namespace Hi.MachiningProcs
{
    /// <summary>Fingerprints of the physics inputs of a machining run (tool, cutting parameters, workpiece, environment), each folded into a 64-bit hash by <see cref="Fnv1aHasher"/>.</summary>
    public static partial class PhysicsInputFingerprints
    {
        /// <summary>
        /// Splits the tool into four separately folded hashes: profile geometry, fluting, flute
        /// angles and tool physics. A change in one aspect therefore leaves the others unchanged,
        /// and a fault in one writer marks only its own hash. Friction is NaN when there is no
        /// MillingCutter or its getter throws; a cutter with no surface material gets the default
        /// coating coefficient.
        /// </summary>
        public static ToolPhysicsFingerprint OfTool(IMachiningTool tool)
        {
            MillingCutter cutter = null;
            // A throwing Cutter getter, or a cutter that is not a MillingCutter, leaves cutter
            // null, and the writers then mix only a null marker for it.
            try { cutter = tool?.Cutter as MillingCutter; } catch { }
            ulong geom = Fold((ref Fnv1aHasher d) => WriteShaperProfile(ref d, cutter));
            ulong fluting = Fold((ref Fnv1aHasher d) => WriteFluting(ref d, cutter));
            ulong fluteAngles = Fold((ref Fnv1aHasher d) => WriteFluteAngles(ref d, tool, cutter));
            ulong toolPhysics = Fold((ref Fnv1aHasher d) => WriteToolPhysics(ref d, tool, cutter));
            double friction = double.NaN;
            if (cutter != null)
                try { friction = cutter.SurfaceMaterial?.FrictionCoefficient ?? CoatingMaterial.DefaultFrictionCoefficient; } catch { }
            return new ToolPhysicsFingerprint(geom, fluting, fluteAngles, toolPhysics, friction);
        }

        /// <summary>The flute-angle distribution of <paramref name="tool"/> alone.</summary>
        public static ulong OfFluteAngles(IMachiningTool tool)
        {
            // Uses the same writer on the same inputs as the flute-angle hash in OfTool, so for
            // the same tool it yields the same value without folding the other aspects.
            MillingCutter cutter = null;
            try { cutter = tool?.Cutter as MillingCutter; } catch { }
            return Fold((ref Fnv1aHasher d) => WriteFluteAngles(ref d, tool, cutter));
        }

        /// <summary>Fingerprint of a cutting parameter set <see cref="ICuttingPara"/>. 0 when <paramref name="para"/> is <c>null</c>.</summary>
        public static ulong OfCuttingPara(ICuttingPara para)
        {
            // Null returns 0 directly rather than the hash of a null marker, so 0 is the absent
            // value that OfWorkpiece also gets for a missing cutting parameter set.
            if (para == null) return 0UL;
            return Fold((ref Fnv1aHasher d) => WriteCuttingPara(ref d, para));
        }

        /// <summary>The physics of the workpiece = its cutting parameters + its work material.</summary>
        public static WorkpiecePhysicsFingerprint OfWorkpiece(Workpiece workpiece)
        {
            // A null workpiece gives the same (0, 0) pair as a workpiece whose two getters both
            // throw or return null.
            if (workpiece == null) return new WorkpiecePhysicsFingerprint(0UL, 0UL);
            ICuttingPara cutting = null; WorkpieceMaterial material = null;
            try { cutting = workpiece.CuttingPara; } catch { }
            try { material = workpiece.WorkpieceMaterial; } catch { }
            ulong cutHash = OfCuttingPara(cutting);
            // The null check is required because WriteWorkpieceMaterial reads the material's
            // fields without testing it for null.
            ulong matHash = material == null ? 0UL : Fold((ref Fnv1aHasher d) => WriteWorkpieceMaterial(ref d, material));
            return new WorkpiecePhysicsFingerprint(cutHash, matHash);
        }

        /// <summary>Physics environment of <paramref name="equipment"/> (ambient and coolant conditions plus the <see cref="SpindleCapability"/> hash) + the physics switches of the runner configuration <paramref name="config"/>.</summary>
        public static EnvironmentPhysicsFingerprint OfEnvironment(MachiningEquipment equipment, MachiningActRunnerConfig config)
        {
            // Both switches are read once up front because they are mixed into the hash and also
            // stored in the returned record; a throwing getter counts as false.
            bool chipTrunc = false; try { chipTrunc = config?.ChipStockTruncationInEffect ?? false; } catch { }
            bool spindleFb = false; try { spindleFb = config?.SpindleSlowdownFeedbackInEffect ?? false; } catch { }
            // With no equipment or no spindle capability, this is the hash of a single null
            // marker, not 0.
            ulong cap = Fold((ref Fnv1aHasher d) => WriteSpindleCapability(ref d, equipment?.SpindleCapability));
            ulong envHash = Fold((ref Fnv1aHasher d) =>
            {
                // A missing equipment contributes one marker, and the capability sub-hash is then
                // not mixed into the environment hash.
                if (equipment == null) d.MixNull();
                else
                {
                    d.MixDouble(equipment.AmbientTemperature_K);
                    var c = equipment.CoolantHeatCondition;
                    if (c == null) d.MixNull();
                    else
                    {
                        d.MixDouble(c.CoolantTemperature_K);
                        d.MixDouble(c.CoolantConvectionCoefficient_Wdm2K);
                        d.MixDouble(c.MistFloodConvectionRatio);
                        d.MixDouble(c.OffConvectionCoefficient_Wdm2K);
                    }
                    // The 64-bit sub-hash is fed as two 32-bit halves, high half first. For
                    // example, 0x0000000100000002 mixes 1 and then 2, and the casts keep the bit
                    // patterns in the default unchecked context.
                    d.MixInt32((int)(cap >> 32)); d.MixInt32((int)cap); // spindle capability hash
                }
                // A null config mixes one marker and ends the lambda early, while the returned
                // record still carries false for both switches.
                if (config == null) { d.MixNull(); return; }
                d.MixBool(config.EnableWearEffect);
                d.MixBool(config.EnableEngagementAngleSweepingArc);
                d.MixDouble(config.InitSpindleTemperature_K);
                // These are the values read before folding, so they match the switches stored in
                // the record.
                d.MixBool(chipTrunc);     // runner physics switches
                d.MixBool(spindleFb);
            });
            return new EnvironmentPhysicsFingerprint(envHash, chipTrunc, spindleFb, cap);
        }

        /// <summary>
        /// Needs a custom delegate because the hasher is mutated in place through ref, and the
        /// generic Action types cannot declare ref parameters.
        /// </summary>
        private delegate void FingerprintWriter(ref Fnv1aHasher d);

        /// <summary>
        /// A writer exception is caught and the error marker is appended to whatever was mixed
        /// before the throw, so the result depends on how far the writer got and Fold itself never
        /// propagates the exception.
        /// </summary>
        private static ulong Fold(FingerprintWriter f)
        {
            Fnv1aHasher d = Fnv1aHasher.Create();
            try { f(ref d); }
            catch { d.MixString(ErrorMarker); }
            return d.GetHash();
        }

        private const string ErrorMarker = "<fault>";

        /// <summary>Tool geometry = type of the shaper profile + its generatrix as a PairZr list.</summary>
        private static void WriteShaperProfile(ref Fnv1aHasher d, MillingCutter cutter)
        {
            var profile = cutter?.ShaperProfile;
            if (profile == null) { d.MixNull(); return; }
            // The type name goes first so that two profile kinds with identical Z/R lists still
            // hash differently.
            d.MixString(profile.GetType().FullName);
            // If the profile does not implement IGetZrList, the cast throws and Fold records the
            // error marker.
            WriteZrList(ref d, ((IGetZrList)profile).GetZrList());
        }

        private static void WriteZrList(ref Fnv1aHasher d, List<PairZr> list)
        {
            if (list == null) { d.MixNull(); return; }
            // The count precedes the elements so that adjacent lists cannot blur together: [a,b]
            // followed by [c] hashes differently from [a] followed by [b,c].
            d.MixInt32(list.Count);
            foreach (var pz in list)
            {
                // A null entry keeps its slot with a marker instead of being skipped.
                if (pz == null) { d.MixNull(); continue; }
                d.MixDouble(pz.Z); d.MixDouble(pz.R);
            }
        }

        /// <summary>Unit shapes of a fluting: side contour, bottom contour and offset angle of each flute.</summary>
        private static List<(IWorkingContour side, IWorkingContour bottom, double offset)> FlutingShape(IFluting fl)
        {
            // A UniformFluting is expanded into TrackNum copies of its single baseline contour. A
            // TrackNum of zero or less, or a missing baseline, yields an empty list.
            var list = new List<(IWorkingContour side, IWorkingContour bottom, double offset)>();
            var uniform = fl as UniformFluting;
            if (uniform != null)
            {
                FluteContour c = uniform.BaselineOneContour;
                if (c == null) return list;
                int n = uniform.TrackNum;
                for (int i = 0; i < n; i++)
                {
                    // Equal angular steps. With n = 4, the rotations 0, π/2, π and 3π/2 are added
                    // to the baseline flute offset.
                    double rot = i * System.Math.PI * 2.0 / n;
                    list.Add((c.BaseSideContour, c.BaseBottomContour, c.FluteOffsetAngle_rad + rot));
                }
                return list;
            }
            // A FreeFluting is read through its ContourList, and any other fluting through
            // GetFluteContourList. A null fluting gives null and so an empty list.
            IEnumerable<FluteContour> cs = fl is FreeFluting ff0 ? ff0.ContourList : fl?.GetFluteContourList();
            if (cs == null) return list;
            foreach (var c in cs)
                list.Add(c == null ? (null, null, double.NaN) : (c.BaseSideContour, c.BaseBottomContour, c.FluteOffsetAngle_rad));
            return list;
        }

        private static void WriteFluting(ref Fnv1aHasher d, MillingCutter cutter)
        {
            if (cutter == null) { d.MixNull(); return; }
            var fluting = cutter.Fluting;
            // The type name, or null, is mixed even when the fluting is absent, followed by a null
            // marker in that case.
            d.MixString(fluting?.GetType().FullName);
            if (fluting == null) d.MixNull();
            else
            {
                // The shape is built only for its count. A uniform fluting then writes TrackNum
                // and one baseline contour pair instead of every rotated copy, because all copies
                // share those contours.
                var shape = FlutingShape(fluting);
                d.MixInt32(shape.Count);
                var uf = fluting as UniformFluting;
                if (uf != null)
                {
                    d.MixInt32(uf.TrackNum);
                    var c = uf.BaselineOneContour;
                    WriteWorkingContour(ref d, c?.BaseSideContour);
                    WriteWorkingContour(ref d, c?.BaseBottomContour);
                }
                else foreach (var t in shape) { WriteWorkingContour(ref d, t.side); WriteWorkingContour(ref d, t.bottom); }
            }
            // The edge parameters are mixed for every cutter, whatever its fluting kind.
            d.MixDouble(cutter.HoneRadius_um);
            d.MixDouble(cutter.ReliefAngle_rad);
            d.MixDouble(cutter.GetMeanSpanAngle());
            // Mixes 0 when the shaper profile is not an AptProfile or any link in the chain is
            // null.
            d.MixDouble(((cutter.ShaperProfile as AptProfile)?.Apt?.GetGeneralApt()?.Rz_mm) ?? 0);
        }

        private static void WriteWorkingContour(ref Fnv1aHasher d, IWorkingContour c)
        {
            if (c == null) { d.MixNull(); return; }
            d.MixString(c.GetType().FullName);
            // Each span position contributes its polar radius, angle and Z plus its radial angle;
            // a null span list ends the contour with a single marker.
            var span = c.GetSpanContourPosList();
            if (span == null) { d.MixNull(); return; }
            d.MixInt32(span.Count);
            foreach (var p in span)
            {
                if (p == null) { d.MixNull(); continue; }
                var pol = p.Polar;
                d.MixDouble(pol.R); d.MixDouble(pol.Angle_rad); d.MixDouble(pol.Z);
                d.MixDouble(p.RadialAngle_rad);
            }
        }

        /// <summary>Rotation angle of each flute unit shape of <see cref="FlutingShape"/>, shifted by the tool's <see cref="MillingTool.SetupAngle_rad"/> when it is set.</summary>
        private static void WriteFluteAngles(ref Fnv1aHasher d, IMachiningTool tool, MillingCutter cutter)
        {
            var fluting = cutter?.Fluting;
            if (fluting == null) { d.MixNull(); return; }
            // A tool that is not a MillingTool gets no setup shift.
            double offsetT = (tool as MillingTool)?.SetupAngle_rad ?? 0.0;
            // The shift is applied only when it is nonzero and not NaN, so a NaN setup angle
            // cannot turn every offset into NaN. For example, offsets 0 and π with a setup angle
            // of 0.1 mix as 0.1 and π+0.1.
            bool t = offsetT != 0 && !double.IsNaN(offsetT);
            var shape = FlutingShape(fluting);
            d.MixInt32(shape.Count);
            foreach (var s in shape)
                d.MixDouble(t ? s.offset + offsetT : s.offset);
        }

        /// <summary>Tool physics = flute/shank materials + coating layers + observation height (<see cref="MillingTool.ObservationHeightFromToolTip"/>) + flute elastic modulus + integral mode with its insert data + exposed height, upper beam and inner beam geometry + manually assigned shank mass.</summary>
        private static void WriteToolPhysics(ref Fnv1aHasher d, IMachiningTool tool, MillingCutter cutter)
        {
            // Writes the cutter's physics in a fixed order, with a null marker or NaN placeholder
            // wherever a value is missing. Each value therefore keeps its position whatever parts
            // are present.
            if (cutter == null) { d.MixNull(); return; }
            WriteStructureMaterial(ref d, cutter.FluteMaterial);
            WriteStructureMaterial(ref d, cutter.ShankMaterial);
            var coats = cutter.CoatingLayerList;
            if (coats == null) d.MixNull();
            else
            {
                d.MixInt32(coats.Count);
                foreach (ThermalLayer1D l in coats)
                {
                    if (l == null) { d.MixNull(); continue; }
                    d.MixDouble(l.Length_mm); WriteStructureMaterial(ref d, l.Material);
                }
            }
            // NaN when the tool is not a MillingTool, so an absent height stays distinct from any
            // real height.
            d.MixDouble(((tool as MillingTool)?.ObservationHeightFromToolTip) ?? double.NaN);
            d.MixDouble(cutter.FluteMaterial?.ElasticModulus_GPa ?? double.NaN);
            var mode = cutter.IntegralMode;
            d.MixInt32((int)mode);
            // For any other mode a null marker fills the slot, so the insert values of a
            // non-insert cutter do not affect the hash.
            if (mode == MillingCutter.IntegralModeEnum.InsertEnd)
            {   // insert parameters apply only to InsertEnd
                d.MixDouble(cutter.InsertThickness_mm); d.MixDouble(cutter.SumInsertMass_g);
            }
            else d.MixNull();
            d.MixDouble(cutter.ExposedHeight_mm);
            WriteGeom(ref d, cutter.UpperBeamGeom);
            var profile = cutter.InnerBeamProfile;
            // The inner beam profile contributes its type, its Z/R list, and then type-specific
            // fields. The radius ratio is mixed only for ConstRatioProfile and the family only for
            // FluteDependentAreaEquivalentRatioProfile, with NaN or a null marker otherwise.
            d.MixString(profile?.GetType().FullName);
            WriteZrList(ref d, profile != null ? ((IGetZrList)profile).GetZrList() : null);
            d.MixDouble((profile as ConstRatioProfile)?.RadiusRatio ?? double.NaN);
            var ffdp = profile as FluteDependentAreaEquivalentRatioProfile;
            if (ffdp != null) d.MixInt32((int)ffdp.Family); else d.MixNull();
            // This Z/R list is the one the cutter gives for its current integral mode, so changing
            // the mode also changes which profile is hashed.
            WriteZrList(ref d, cutter.GetZrListForMode(mode));
            d.MixDouble(cutter.ShankMassAssignmentMode == MillingCutter.ShankMassAssignmentModeEnum.Manual ? cutter.ShankMass_g : double.NaN); // mass is an input only when assigned manually
        }

        /// <summary>Geometry = type + transformation matrix and source geometry (<see cref="TransformationGeom"/>) or else its PairZr list.</summary>
        private static void WriteGeom(ref Fnv1aHasher d, IGetStl g)
        {
            // Unwraps nested TransformationGeom layers recursively, mixing each layer's type and
            // matrix, until a plain geometry's Z/R list ends the chain.
            if (g == null) { d.MixNull(); return; }
            d.MixString(g.GetType().FullName);
            if (g is TransformationGeom tg)
            {
                var mat = tg.Transformer;
                // Reads the 16 entries with k%4 as the first index and k/4 as the second, so the
                // first index varies fastest; for example, k = 5 reads At(1,1).
                if (mat != null) { var mm = mat.GetMat(); for (int k = 0; k < 16; k++) d.MixDouble(mm.At(k % 4, k / 4)); } else d.MixNull();
                WriteGeom(ref d, tg.Geom);
            }
            else WriteZrList(ref d, PairZrUtil.GetZrList(g));
        }

        /// <summary>Material physics = type + elastic modulus + heat conductivity/capacity + density, and for <see cref="CutterMaterial"/> also strength, thermal expansion, melting, friction, hardness and wear curves; for <see cref="StructureMaterial"/> also Poisson ratio, strength and thermal expansion.</summary>
        private static void WriteStructureMaterial(ref Fnv1aHasher d, IStructureMaterial m)
        {
            // The common thermal and elastic fields are mixed first, then the type-specific ones.
            // CutterMaterial is tested before StructureMaterial, so an instance matching the first
            // never takes the second branch.
            if (m == null) { d.MixNull(); return; }
            d.MixString(m.GetType().FullName);
            d.MixDouble(m.ElasticModulus_GPa);
            d.MixDouble(m.HeatConductivity_WdmK);
            d.MixDouble(m.HeatCapacity_JdgK);
            d.MixDouble(m.Density_gdcm3);
            if (m is CutterMaterial cm)
            {
                d.MixDouble(cm.PoissonRatio);
                d.MixDouble(cm.TensileStrength_MPa);
                d.MixDouble(cm.YieldStrength_MPa);
                d.MixDouble(cm.ThermalExpansionCoefficient_dMK);
                d.MixDouble(cm.MeltingTemperature_K);
                d.MixDouble(cm.FusionLatentHeat_Jdg);
                d.MixDouble(cm.FrictionCoefficient);
                var hs = cm.TemperatureVsHardnessCurve;
                if (hs == null) d.MixNull();
                else { d.MixInt32(hs.Count); foreach (TemperatureVsHardness p in hs) if (p == null) d.MixNull(); else { d.MixDouble(p.Temperature_K); d.MixDouble(p.VickerHardness_Ndmm2); } }
                var ws = cm.TemperatureVsWearCoefficientCurve;
                if (ws == null) d.MixNull();
                else { d.MixInt32(ws.Count); foreach (var p in ws) { d.MixDouble(p.X); d.MixDouble(p.Y); } }
            }
            else if (m is StructureMaterial sm)
            {
                d.MixDouble(sm.PoissonRatio);
                d.MixDouble(sm.TensileStrength_MPa);
                d.MixDouble(sm.YieldStrength_MPa);
                d.MixDouble(sm.ThermalExpansionCoefficient_dMK);
            }
        }

        /// <summary>Cutting parameter set = type + its element sequence (<see cref="ICuttingPara"/>) + anchor rake angle + profile map dimensions.</summary>
        private static void WriteCuttingPara(ref Fnv1aHasher d, ICuttingPara c)
        {
            // The flat element sequence is hashed with its count first, after the type name.
            d.MixString(c.GetType().FullName);
            int n = c.ElementNum;
            d.MixInt32(n);
            for (int i = 0; i < n; i++)
                d.MixDouble(c.GetElementByIndex(i));
            // NaN when the parameter set is not anchored to a rake face
            d.MixDouble((c as Hi.MillingForces.RakeFaceCuttingParas.IRakeFaceCuttingPara)?.AnchorRakeAngle_rad ?? double.NaN);
            // Mixing the map's dimensions makes two maps with the same flat elements but different
            // form or side parameter counts hash differently.
            if (c is ProfileMillingParaMap pm)
            {
                d.MixInt32(pm.FluteFormNum); d.MixInt32(pm.SideYParaNum); d.MixInt32(pm.SideZParaNum);
                d.MixBool(pm.IsUpperSideContained);
            }
        }

        /// <summary>Physical constants of the work material (<see cref="WorkpieceMaterial"/>): elastic, strength, thermal and density constants.</summary>
        private static void WriteWorkpieceMaterial(ref Fnv1aHasher d, WorkpieceMaterial m)
        {
            // The ten constants are mixed in a fixed order, so reordering these lines changes
            // every workpiece material hash.
            d.MixDouble(m.ElasticModulus_GPa);
            d.MixDouble(m.PoissonRatio);
            d.MixDouble(m.CompressiveYieldStrength_MPa);
            d.MixDouble(m.TensileYieldStrength_MPa);
            d.MixDouble(m.ElogationRaioAtBreak);
            d.MixDouble(m.HeatCapacity_JdgK);
            d.MixDouble(m.HeatConductivity_WdmK);
            d.MixDouble(m.Density_gdcm3);
            d.MixDouble(m.FusionLatentHeat_Jdg);
            d.MixDouble(m.MeltingTemperature_K);
        }

        /// <summary>Spindle capability (<see cref="SpindleCapability"/>) = efficiency + contour reading flag + temperature limit + gear shift speed / run-up duration (when set) + dry-run friction and windage coefficients + power and torque contours.</summary>
        private static void WriteContoursDictionary(ref Fnv1aHasher d, Dictionary<double, List<vec2d_t>> dict)
        {
            if (dict == null) { d.MixNull(); return; }
            d.MixInt32(dict.Count);
            // Entries are ordered by key because Dictionary enumeration order is not a guaranteed
            // contract; equal dictionaries then hash equally. For example, keys {30, 5} mix as 5
            // then 30.
            foreach (var kv in dict.OrderBy(kv => kv.Key))
            {
                d.MixDouble(kv.Key);
                if (kv.Value == null) { d.MixNull(); continue; }
                d.MixInt32(kv.Value.Count);
                foreach (var p in kv.Value) { d.MixDouble(p.x); d.MixDouble(p.y); }
            }
        }

        /// <summary>
        /// A null capability is a single marker. Otherwise the scalar settings come first, then the
        /// power contours, then the torque contours.
        /// </summary>
        private static void WriteSpindleCapability(ref Fnv1aHasher d, SpindleCapability s)
        {
            if (s == null) { d.MixNull(); return; }
            d.MixDouble(s.EnergyEfficiency);
            d.MixBool(s.HeatModelReadsContoursAsShaftOutput);
            d.MixDouble(s.WorkingTemperatureUpperBoundary_K);
            // An unset optional value mixes a null marker, which keeps it distinct from any
            // numeric value, including 0.
            if (s.GearShiftSpindleSpeed_cycleds is { } gs) d.MixDouble(gs); else d.MixNull();
            if (s.SpindleRunUpDuration_s is { } ru) d.MixDouble(ru); else d.MixNull();
            d.MixDouble(s.DryRunFrictionPowerCoefficient_mWdrpm);
            d.MixDouble(s.DryRunWindagePowerCoefficient_pWdrpm3);
            WriteContoursDictionary(ref d, s.WorkableDurationToSpindleSpeedPowerContoursDictionary_min_cycleDs_kW);
            WriteContoursDictionary(ref d, s.WorkableDurationToSpindleSpeedTorqueContoursDictionary_min_cycleDs_Nm);
        }
    }
}
