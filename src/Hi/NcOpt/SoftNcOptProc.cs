/*
 * OptimizeToFiles groups machining steps by the NC sentence that produced them, takes the option
 * in force at each sentence's first step, and builds a preserved pack or a mono pack holding the
 * lowest feedrate from GetDstFeedrate_mmds, plus a split plan from TryPlanSplition where enabled.
 * WritePatches then stores feedrate patches in the sentence JSON objects while tracking the modal
 * feedrate along each file, and only after that a per-file NcOptMixedPatchConverter turns the
 * sentences and plans into output lines.
 */
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Hi.Common;
using Hi.Common.FileLines;
using Hi.Geom;
using Hi.Common.Messages;
using Hi.Common.ParallelBulkUtils;
using Hi.Common.PathUtils;
using Hi.Licenses;
using Hi.MachiningProcs;
using Hi.MachiningSteps;
using Hi.MillingForces;
using Hi.MillingForces.Fittings;
using Hi.NcParsers;
using Hi.NcParsers.Keywords;
using Hi.NcParsers.LogicSyntaxs;
using Hi.NcParsers.NcWriteback;
using Hi.NcParsers.Syntaxs;
using App.Localization;
using NormeTo;

namespace Hi.NcOpt
{
    /// <summary>
    /// NC feedrate optimisation: plans a feedrate per played sentence from the loads of its steps within the
    /// <see cref="NcOptOption"/> limits, splits a sentence where it leaves or enters the material, and writes a
    /// patched copy of each source file.
    /// </summary>
    public class SoftNcOptProc
    {
        /// <summary>Refuses the optimisation without a licence of the milling force model (called by the session before <see cref="OptimizeToFiles"/>).</summary>
        public static void ThrowIfNotLicensed(IProgress<IMessage> progress)
        {
            // Any licence type other than Unlicensed passes; the error goes to progress, when
            // given, before the exception.
            if (MillingForceLicense.LicenseType != LicenseType.Unlicensed)
                return;
            progress?.SystemError("NC Optimization", "NC optimization needs a licence of the milling force model.");
            throw new UnauthorizedAccessException("NC optimization needs a licence of the milling force model.");
        }

        /// <summary>
        /// Returns one conversion per written file; a file whose output path cannot be resolved for
        /// writing is skipped and left out of the result.
        /// </summary>
        public IEnumerable<NcConversion> OptimizeToFiles(ICuttingPara millingPara, MachiningSession session,
            List<SyntaxPiece> syntaxPieces, List<MachiningStep> machiningSteps, MachiningToolHouse toolHouse,
            string baseDirectory, string relNcFileTemplate, IProgress<IMessage> messageProgress,
            NcDiagnosticProgress diagnosticProgress, CancellationToken cancellationToken,
            ReadBulkDelegate<StepLuggage> readStepLuggages, ReadBulkDelegate<StepBrief> readStepBriefs,
            ReadBulkDelegate<StepProbeLuggage>? readStepProbeLuggages)
        {
            // Briefs for all steps are read in one call and keyed by StepIndex; nulls are dropped,
            // so a step without a brief gets the top feedrate as if in air.
            var briefs = (machiningSteps.Count > 0 ? readStepBriefs(0, machiningSteps.Count) : new List<StepBrief>())
                .Where(b => b != null).ToDictionary(b => b.StepIndex);
            // Step indices per sentence keep step order; later code indexes machiningSteps by
            // StepIndex, which needs each step's StepIndex to equal its list position.
            var stepsBySentence = machiningSteps.Where(s => s?.SourceCommand != null)
                .GroupBy(s => s.SourceCommand!.SentenceIndex).ToDictionary(g => g.Key, g => g.Select(s => s.StepIndex).ToList());

            var packs = new List<ISingleAdjustmentPack>();
            var plans = new Dictionary<int, NcOptSplitionPlan>();
            foreach (var piece in syntaxPieces)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (!stepsBySentence.TryGetValue(piece.SentenceIndex, out var stepIndices))
                    continue;
                var first = machiningSteps[stepIndices[0]];
                var option = GetOption(session, first.StepIndex);
                var tool = toolHouse != null && toolHouse.TryGetValue(first.ToolId, out var t) ? t : null;
                var segment = new IndexSegment(stepIndices[0], stepIndices[^1] + 1);
                double src_mmds = first.MachineMotionStep.Feedrate_mmds;
                bool isRapid = first.MachineMotionStep.IsRapid;
                var cutterLimit = (tool as ICutterOptLimitHost)?.CutterOptLimit;
                // A missing or disabled option, a rapid move or a cutter limit that turns
                // optimisation off keeps the source feedrate in a preserved pack.
                if (option == null || !option.EnableOpt || !option.EnableOptFeedrate || isRapid || cutterLimit?.EnableOpt == false)
                {
                    packs.Add(new PreservedPiecePack(piece, first.ToolId.ToString(), src_mmds, false, false, isRapid, cutterLimit, segment, new StepAdjustment()));
                    continue;
                }
                var dst = stepIndices.Select(i => GetDstFeedrate_mmds(machiningSteps[i], briefs.GetValueOrDefault(i)?.MillingForceBrief, option, tool, cutterLimit)).ToList();
                // A sentence carries one feedrate, so it takes the lowest of its steps' planned
                // feedrates; steps planned at 12, 8 and 15 mm/s give 8.
                packs.Add(new MonoPiecePack(piece, first.ToolId.ToString(), src_mmds, false, false, false, cutterLimit, segment)
                { StepAdjustment = new StepAdjustment(dst.Min(), null) });
                // A split plan lets the air and material parts of the sentence run at their own
                // feedrates instead of that single minimum.
                if (option.EnableDepthSplition && TryPlanSplition(piece, stepIndices, dst, machiningSteps) is { } plan)
                    plans[piece.SentenceIndex] = plan;
            }
            // A sentence played more than once appears once here; keyed by file and line, the
            // packs of all its passes are combined in WritePatches.
            var firstOccurrences = syntaxPieces.GroupBy(LineKey).Select(g => g.First()).ToList();
            WritePatches(firstOccurrences, packs, session, plans);

            var dependencies = session.NcRunnerSessionState?.EffectiveNcDependencyList;
            string brand = NcSynthesisConverter.RunnerBrandOf(dependencies ?? new()) ?? NcParsers.Dependencys.CncBrandDependency.Fanuc;
            var dstPieceFactoryProvider = NcWritebackSessionUtil.CreateDstPieceFactoryProvider(dependencies, syntaxPieces);
            var conversions = new List<NcConversion>();
            foreach (var group in firstOccurrences.GroupBy(p => p.Sentence.FilePath))
            {
                var writer = new NcPatchWriter { TargetBrand = brand };
                // Decimal formats are resolved from this file's own blocks, so written coordinates
                // and feedrates follow the digits the source uses.
                var digits = NcOutputDecimalDigits.Resolve(group.Select(p => p.Sentence.BlockText), writer.CommentSpanProvider);
                writer.CoordinateFormat = digits.CoordinateFormat;
                writer.RotaryFormat = digits.RotaryFormat;
                writer.FeedrateFormat = digits.FeedrateFormat;
                string relNcFilePath = PathUtil.GetPathByTemplate(relNcFileTemplate, group.Key, StringTable.CachedString899(), StringTable.CachedString900());
                var conversion = new NcOptMixedPatchConverter(writer, group.Where(p => plans.ContainsKey(p.SentenceIndex)).ToDictionary(p => p.SentenceIndex, p => plans[p.SentenceIndex])).Convert(group, dstPieceFactoryProvider(relNcFilePath), diagnosticProgress);
                conversion.SrcFilePath ??= group.Key;
                if (!PathPolicy.Current.TryResolve(baseDirectory, relNcFilePath, PathAccess.Write, messageProgress, out string filePath))
                    continue;
                FileUtil.CreateWithDirectoryIfNotExisted(filePath);
                File.WriteAllLines(filePath, conversion.DstPieces.ToLines());
                conversions.Add(conversion);
            }
            return conversions;
        }

        /// <summary>
        /// Starts from the session-wide option and walks the ascending keys while they are at or
        /// before the step, so the last such entry wins: with keys 0 and 100, step 57 gets the
        /// entry at 0 and step 100 the one at 100; if every key is above the step, the session
        /// option stays.
        /// </summary>
        private static NcOptOption? GetOption(MachiningSession session, int stepIndex)
        {
            var list = session.StepIndexToNcOptOptionSortedList;
            NcOptOption? found = session.NcOptOption;
            if (list == null)
                return found;
            for (int i = 0; i < list.Count && list.Keys[i] <= stepIndex; i++)
                found = list.Values[i];
            return found;
        }

        /// <summary>Feedrate of one step: scaled by its load ratio (feed down where it is high, up where it is low, the top
        /// limit in the air), then held within the feed-per-tooth, feedrate and source-floor limits.</summary>
        private static double GetDstFeedrate_mmds(MachiningStep step, MillingForceBrief? brief, NcOptOption option, IMachiningTool? tool, ICutterOptOption? cutterLimit)
        {
            var motion = step.MachineMotionStep;
            double src = motion.Feedrate_mmds;
            double dst;
            // A step out of material, or without a brief, starts at the top feedrate; the clamps
            // below still apply.
            if (!step.IsTouched || brief == null)
                dst = option.MaxFeedrate_mmds;
            else
            {
                // Ratio is the worst of force over preferred force, yield stress ratio times
                // safety factor and each preference function over its limit; 500 N against 400 N
                // gives 1.25, turning 10 mm/s into 8, and a ratio left at 0 keeps the source
                // feedrate.
                double ratio = 0;
                if (option.PreferedForce_N > 0 && double.IsFinite(option.PreferedForce_N))
                    ratio = brief.MaxAbsForce_N / option.PreferedForce_N;
                if (option.YieldingSafetyFactor > 0)
                    ratio = Math.Max(ratio, brief.YieldingStressRatio * option.YieldingSafetyFactor);
                if (option.IsPreferFuncIndexDictionaryCalled)
                    foreach (var (func, limit) in option.CallPreferFuncIndexDictionary())
                        ratio = Math.Max(ratio, func(brief) / limit);
                dst = ratio > 0 ? src / ratio : src;
            }
            // Feed per tooth scales with feedrate, so tooth limits become feedrate bounds: 10 mm/s
            // at 0.05 mm per tooth with limits 0.02 to 0.1 gives 4 to 20 mm/s. Math.Max keeps the
            // upper bound at or above the lower, since Math.Clamp throws when min exceeds max.
            double fz = motion.GetFeedPerTooth_mm(tool);
            if (fz > 0 && double.IsFinite(fz) && src > 0)
            {
                double minFz = Math.Max(option.MinFeedPerTooth_mm, cutterLimit?.GetMinFeedPerTooth_mm() ?? 0);
                double maxFz = Math.Min(option.MaxFeedPerTooth_mm, cutterLimit?.GetMaxFeedPerTooth_mm() ?? double.PositiveInfinity);
                dst = Math.Clamp(dst, src * minFz / fz, Math.Max(src * minFz / fz, src * maxFz / fz));
            }
            dst = Math.Clamp(dst, option.MinFeedrate_mmds, Math.Max(option.MinFeedrate_mmds, option.MaxFeedrate_mmds));
            // Applied last, the source floor can lift the result above MaxFeedrate_mmds; a ratio
            // of 0.5 on 10 mm/s keeps at least 5 mm/s.
            if (option.EnableSourceFeedrateFloor)
                dst = Math.Max(dst, src * option.SourceFeedrateFloorRatio);
            return dst;
        }

        /// <summary>
        /// Splits a linear sentence that stays on its rotary axes where its steps pass between air and material:
        /// each fragment ends at the machine-coordinate displacement back from the block's own end words.
        /// </summary>
        private static NcOptSplitionPlan? TryPlanSplition(SyntaxPiece piece, List<int> stepIndices, List<double> dst_mmds, List<MachiningStep> steps)
        {
            // Merges consecutive steps of the same touch state into runs holding their last
            // position in stepIndices and their lowest feedrate; states air, air, cut, cut, air
            // with feeds 20, 20, 8, 6, 20 give runs (1, 20), (3, 6), (4, 20).
            var runs = new List<(int Last, double Feed)>();
            for (int k = 0; k < stepIndices.Count; k++)
            {
                bool touched = steps[stepIndices[k]].IsTouched;
                if (k > 0 && touched == steps[stepIndices[k - 1]].IsTouched)
                    runs[^1] = (k, Math.Min(runs[^1].Feed, dst_mmds[k]));
                else
                    runs.Add((k, dst_mmds[k]));
            }
            string text = piece.Sentence?.BlockText ?? "";
            var lastMc = steps[stepIndices[^1]].MachineMotionStep.McValues;
            var spans = NcPatchWriter.GetCommentSpans(text);
            // Reads the block's end values for the first three tags of ConventionalTagOrder,
            // skipping comment spans; the split is refused only when all three are NaN.
            var end = new double[3];
            for (int i = 0; i < 3; i++)
                end[i] = NcPatchUtil.GetTagNumber(text, NcPatchUtil.ConventionalTagOrder[i], "#", spans);
            string code = NcOptMixedPatchConverter.RemoveCommentText(text, NcPatchWriter.GetCommentSpans);
            // No split for a single run, a step range with gaps, missing machine values, no end
            // word, letters left after removing the StringTable words, incremental positioning or
            // feed per revolution; the sentence then keeps its one feedrate.
            if (runs.Count < 2 || stepIndices[^1] - stepIndices[0] + 1 != stepIndices.Count || lastMc == null || lastMc.Length < 3 || end.All(double.IsNaN)
                || Regex.Replace(code, string.Join("|", new[] { StringTable.CachedText314(), StringTable.CachedText152(), StringTable.CachedText153(), StringTable.CachedText154(), StringTable.CachedText321() }.Select(Regex.Escape)), "", RegexOptions.IgnoreCase).Any(char.IsLetter)
                || piece.JsonObject[NcModeKeywords.Positioning]?[NcModeKeywords.Mode]?.GetValue<string>() == NcModeKeywords.Incremental
                || Feedrate.IsStatedOn(piece.JsonObject) && piece.JsonObject[Feedrate.Key]?[Feedrate.TermKey]?.GetValue<string>() == Feedrate.PerRevolutionTerm)
                return null;
            var plan = new NcOptSplitionPlan();
            foreach (var (last, feed) in runs)
            {
                var mc = steps[stepIndices[last]].MachineMotionStep.McValues;
                // Every run end must match the last step beyond the first three machine values
                // within 1e-9, so a block that moves a rotary axis is not split.
                if (mc == null || mc.Length != lastMc.Length || mc.Skip(3).Zip(lastMc.Skip(3)).Any(p => Math.Abs(p.First - p.Second) > 1e-9))
                    return null;
                // Feeds are stored in mm/min; comments stay only on the last fragment, which keeps
                // the block's own end words.
                var fragment = new NcOptSplitionFragmentPlan
                {
                    StepIndex = stepIndices[last],
                    IsEmitted = true,
                    IsFeedrateAssigned = true,
                    FeedrateOp = NcOptFeedrateTextOp.Write,
                    FeedrateValue_mmdmin = MathUtil.Convert_mmds_To_mmdmin(feed),
                    ModalFeedrateAfter_mmdmin = MathUtil.Convert_mmds_To_mmdmin(feed),
                    StripComment = last != stepIndices.Count - 1,
                };
                // An intermediate end is the block end minus the machine distance still to go:
                // program X 50 with machine X 150 at the block end and 130 at the run end gives X
                // 30.
                if (last != stepIndices.Count - 1)
                    fragment.WriteProgramXyz_mm = new vec3d_t(end[0] - (lastMc[0] - mc[0]), end[1] - (lastMc[1] - mc[1]), end[2] - (lastMc[2] - mc[2]));
                plan.Fragments.Add(fragment);
            }
            return plan;
        }

        /// <summary>
        /// Writes the feedrate patch of each sentence whose output modal feedrate would differ from the planned one
        /// by more than <see cref="NcOptOption.FeedrateAssignmentRatio"/>; sentences played more than once keep
        /// the lowest feedrate of their passes.
        /// </summary>
        private static void WritePatches(List<SyntaxPiece> pieces, List<ISingleAdjustmentPack> packs, MachiningSession session, Dictionary<int, NcOptSplitionPlan> plans)
        {
            // Packs of every pass share their line's key, so a line collects them all; the carried
            // modal feedrate is in mm/min and starts unknown in each file.
            var packsByLine = packs.ToLookup(p => LineKey(p.Piece));
            double outModal_mmdmin = double.NaN;
            string? file = null;
            foreach (var piece in pieces)
            {
                var json = piece.JsonObject;
                // A patch from an earlier run is removed first, so a sentence left unpatched below
                // carries none.
                json.Remove(NcPatchWriter.PatchSectionKey);
                if (piece.Sentence.FilePath != file)
                    (file, outModal_mmdmin) = (piece.Sentence.FilePath, double.NaN);
                var section = json[Feedrate.Key] as JsonObject;
                // Under feed per revolution the mm/min modal value is unknown, so it is reset and
                // the line left alone.
                if (section?[Feedrate.TermKey]?.GetValue<string>() == Feedrate.PerRevolutionTerm)
                {
                    outModal_mmdmin = double.NaN;
                    continue;
                }
                bool statesF = Feedrate.IsStatedOn(json);
                double statedF = statesF && section?[Feedrate.ValueKey] is JsonValue v && v.TryGetValue(out double f) ? f : double.NaN;
                var group = packsByLine[LineKey(piece)].ToList();
                // A split sentence leaves the modal feedrate of its last fragment; a rapid or
                // pack-less line leaves its stated F, or the carried value if it states none.
                if (plans.TryGetValue(piece.SentenceIndex, out var plan))
                    outModal_mmdmin = plan.Fragments[^1].ModalFeedrateAfter_mmdmin;
                else if (group.Count == 0 || group[0].IsRapid)
                    outModal_mmdmin = statesF ? statedF : outModal_mmdmin;
                else
                {
                    double want = group.Select(p => p.StepAdjustment.DstFeedrate_mmdmin ?? MathUtil.Convert_mmds_To_mmdmin(p.SrcFeedrate_mmds)).Min();
                    // Tolerance is FeedrateAssignmentRatio times the wanted feed: want 800 with
                    // ratio 0.05 allows 40, so 820 in force stays and 700 is patched to 800; an
                    // unknown modal value always patches.
                    double tolerance = (GetOption(session, group[0].StepIndexSegment.begin)?.FeedrateAssignmentRatio ?? 0) * want;
                    double written = statesF ? statedF : outModal_mmdmin;
                    if (double.IsFinite(written) && Math.Abs(want - written) <= tolerance)
                    {
                        outModal_mmdmin = written;
                        continue;
                    }
                    // Reread is set when the line's packs came from more than one pass.
                    json[NcPatchWriter.PatchSectionKey] = new JsonObject
                    {
                        [NcPatchWriter.FeedrateKey] = want,
                        [NcPatchWriter.RereadKey] = group.Count > 1,
                    };
                    outModal_mmdmin = want;
                }
            }
        }

        /// <summary>
        /// Without a char segment the line part is -1 - SentenceIndex, since ?? binds looser than
        /// minus; sentence 4 gives -5, keeping unlocated sentences apart.
        /// </summary>
        private static (string?, int) LineKey(SyntaxPiece piece)
            => (piece.Sentence?.FilePath, piece.Sentence?.CharIndexSegment?.Begin.LineIndex ?? -1 - piece.SentenceIndex);
    }
}
