/*
 * Returns one memoised physics pack per tool and cutting-parameter object, and rebuilds it when
 * its inputs change. The outer weak table is keyed by tool and the inner one by cutting
 * parameters, both by reference identity. Each hit is checked against the current cutter, its
 * cache version and two input fingerprints. On any mismatch the pack is built again and replaces
 * the stale entry.
 */
namespace App.Motion
{
    static internal class PhysicsPackFactory
    {
        /// <summary>
        /// Both levels are ConditionalWeakTables, so an entry is held only while its tool or
        /// cutting-parameter object is alive elsewhere, and is dropped with it.
        /// </summary>
        readonly static System.Runtime.CompilerServices.ConditionalWeakTable<NormeTo.IMachiningTool, System.Runtime.CompilerServices.ConditionalWeakTable<Hi.MillingForces.Fittings.ICuttingPara, CachedPack>> PackCache = new System.Runtime.CompilerServices.ConditionalWeakTable<NormeTo.IMachiningTool, System.Runtime.CompilerServices.ConditionalWeakTable<Hi.MillingForces.Fittings.ICuttingPara, CachedPack>>();

        /// <summary>Cutting parameters with more elements than this are not fingerprinted.</summary>
        internal const int MaxFingerprintedElementNum = 64;

        /// <summary>
        /// The physics pack of the tool for the cutting parameters, memoised per tool and
        /// cutting-parameter identity and validated against the cutter, its cache version and
        /// the flute-angle and cutting-parameter fingerprints, so a changed input rebuilds
        /// rather than goes stale.
        /// </summary>
        internal static Hi.Milling.MillingTools.MillingToolPhysicsPack GetOrBuild(NormeTo.IMachiningTool tool, Hi.MillingForces.Fittings.ICuttingPara cuttingPara)
        {
            // A missing input yields no pack rather than an exception, and nothing is cached.
            if (tool == null || cuttingPara == null)
            {
                return null;
            }

            NormeTo.ICutter cutter = tool.Cutter;
            // Cutters that are not MillingCutter always report version 0, so for them only a
            // change of cutter instance invalidates the pack.
            int cutterVersion = (cutter as Hi.Milling.Cutters.MillingCutter)?.ReadCacheVersion() ?? 0;
            ulong fluteAnglesFingerprint = Hi.MachiningProcs.PhysicsInputFingerprints.OfFluteAngles(tool);
            // Above 64 elements the fingerprint is fixed at 0, so for such parameters the check
            // rests on the cutter, its version and the flute angles alone.
            ulong cuttingParaFingerprint = cuttingPara.ElementNum > MaxFingerprintedElementNum ? 0UL : (ulong)Hi.MachiningProcs.PhysicsInputFingerprints.OfCuttingPara(cuttingPara);
            // Creates the inner table the first time a tool is seen.
            var packs = PackCache.GetOrCreateValue(tool);

            // The cutter is compared by reference, so assigning an equal but different cutter
            // instance to the tool still forces a rebuild.
            if (packs.TryGetValue(cuttingPara, out CachedPack cached) && (ReferenceEquals(cached.Cutter, cutter) && cached.CutterVersion == cutterVersion && cached.FluteAnglesFingerprint == fluteAnglesFingerprint && cached.CuttingParaFingerprint == cuttingParaFingerprint))
            {
                return cached.Pack;
            }

            // Captures the validation values computed before the build, so they match what the
            // pack was built from.
            cached = new CachedPack(Hi.Milling.MillingTools.MillingToolPhysicsPack.Build(tool, cuttingPara), cutter, cutterVersion, fluteAnglesFingerprint, cuttingParaFingerprint);
            // AddOrUpdate overwrites the stale entry for the same cutting parameters instead of
            // throwing as Add would on a duplicate key.
            packs.AddOrUpdate(cuttingPara, cached);
            return cached.Pack;
        }

        /// <summary>The cache value and its validation fingerprints, as one equatable aggregate.</summary>
        private sealed record CachedPack(
            Hi.Milling.MillingTools.MillingToolPhysicsPack Pack,
            NormeTo.ICutter Cutter,
            int CutterVersion,
            ulong FluteAnglesFingerprint,
            ulong CuttingParaFingerprint);
    }
}
