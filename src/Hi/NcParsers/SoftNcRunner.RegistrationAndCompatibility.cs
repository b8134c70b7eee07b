/*
 * Registers every NC runner building block with an XFactory and brings configurations saved under
 * an older API version up to the current presets. Reg is a flat list of static Reg calls that all
 * use one factory. The runner itself is created through a shared DelegateCache instance.
 * ApplyVersionCompatibility flattens the syntax list and walks it once, patching matching syntaxes
 * in place through the small static helpers. It records what it saw in two flag structs, then
 * inserts syntaxes that are still missing relative to known anchor syntaxes.
 */
using App.Localization;
using Hi.Common.FileLines;
using Hi.Common.XmlUtils;
using Hi.NcParsers.Dependencys;
using Hi.NcParsers.Dependencys.Fanuc;
using Hi.NcParsers.Dependencys.Generic;
using Hi.NcParsers.Dependencys.Heidenhain;
using Hi.NcParsers.Dependencys.Siemens;
using Hi.NcParsers.Dependencys.SystemWired;
using Hi.NcParsers.Dependencys.Syntec;
using Hi.NcParsers.EvaluationSyntaxs;
using Hi.NcParsers.EvaluationSyntaxs.Evaluation;
using Hi.NcParsers.EvaluationSyntaxs.Fanuc;
using Hi.NcParsers.EvaluationSyntaxs.Heidenhain;
using Hi.NcParsers.EvaluationSyntaxs.Siemens;
using Hi.NcParsers.Initializers;
using Hi.NcParsers.InspectionSyntaxs;
using Hi.NcParsers.LogicSyntaxs;
using Hi.NcParsers.LogicSyntaxs.Heidenhain;
using Hi.NcParsers.LogicSyntaxs.Siemens;
using Hi.NcParsers.ParsingSyntaxs;
using Hi.NcParsers.ParsingSyntaxs.CommentSyntaxs;
using Hi.NcParsers.ParsingSyntaxs.Fanuc;
using Hi.NcParsers.ParsingSyntaxs.Heidenhain;
using Hi.NcParsers.ParsingSyntaxs.Heidenhain.CyclDefSyntaxs;
using Hi.NcParsers.ParsingSyntaxs.Siemens;
using Hi.NcParsers.PostLogicSyntaxs;
using Hi.NcParsers.PostLogicSyntaxs.Heidenhain;
using Hi.NcParsers.Segmenters;
using Hi.NcParsers.Semantics;
using Hi.NcParsers.Syntaxs;
using DrameLio;
using DrameLio.ClsfParsers;
using DrameLio.CsvParsers;

namespace Hi.NcParsers;

/// <summary>
/// 基于字面量和语法模式匹配的 NC 解析运行时。
/// 执行顺序：Segmenter（分段）-> ParsingSyntax（字面量匹配）-> EvaluationSyntax（求值）-> LogicSyntax（逻辑求值）-> PostLogicSyntax（后处理）。
/// </summary>
public partial class SoftNcRunner : INcRunner, IMakeXmlSource
{
    /// <summary>
    /// Registers the runner and all its dependencies, initializers, segmenters, syntaxes, semantics
    /// and the other runners on one factory, so that factory can build each of these types by name.
    /// </summary>
    public static void Reg(XFactory? factory = null)
    {
        // A null argument means the process-wide default factory, so callers can register without
        // holding a factory of their own.
        factory ??= XFactory.Default;
        // TryAdd leaves any generator already registered under XName in place. The generator is a
        // method on the shared DelegateCache instance, so every registration hands over the same
        // delegate target.
        factory.Generators.TryAdd(XName, DelegateCache.Shared.CreateRunner);
        CncBrandDependency.Reg(factory);
        IsoCoordinateTable.Reg(factory);
        IsoCoordinateTableProxy.Reg(factory);
        ToolOffsetTable.Reg(factory);
        ToolOffsetTableProxy.Reg(factory);
        ToolingMcConfig.Reg(factory);
        GenericBlockSkipConfig.Reg(factory);
        ToolOffsetAgreementCheck.Reg(factory);
        DwellWordConfig.Reg(factory);
        FallbackConfig.Reg(factory);
        NcKinematicsDependency.Reg(factory);
        MachineAxisConfig.Reg(factory);
        SegmenterDependency.Reg(factory);
        SyntaxPieceLayerDependency.Reg(factory);
        ProjectFolderDependency.Reg(factory);
        FileIndexCounterDependency.Reg(factory);
        SentenceIndexCounterDependency.Reg(factory);
        NcLineSourceDependency.Reg(factory);
        CancellationTokenDependency.Reg(factory);
        SubProgramFolderConfig.Reg(factory);
        FanucParameterTable.Reg(factory);
        FanucParameterTableProxy.Reg(factory);
        SiemensMachineDataTable.Reg(factory);
        SiemensMachineDataTableProxy.Reg(factory);
        SyntecParameterTable.Reg(factory);
        SyntecParameterTableProxy.Reg(factory);
        HeidenhainParameterTable.Reg(factory);
        HeidenhainParameterTableProxy.Reg(factory);
        HeidenhainDatumTable.Reg(factory);
        HeidenhainDatumTableProxy.Reg(factory);
        HeidenhainQParameterTable.Reg(factory);
        HeidenhainQParameterTableProxy.Reg(factory);
        SiemensFrameTable.Reg(factory);
        SiemensFrameTableProxy.Reg(factory);
        SiemensToolOffsetTable.Reg(factory);
        SiemensToolOffsetTableProxy.Reg(factory);
        SiemensRParameterTable.Reg(factory);
        SiemensRParameterTableProxy.Reg(factory);
        RetainedCommonVariableTable.Reg(factory);
        RetainedCommonVariableTableProxy.Reg(factory);
        FanucGotoIterationDependency.Reg(factory);
        FanucWhileDoIterationDependency.Reg(factory);
        SiemensGotoIterationDependency.Reg(factory);
        SiemensLoopIterationDependency.Reg(factory);
        HeidenhainGotoIterationDependency.Reg(factory);
        StepPropertyAccessDictionaryDependency.Reg(factory);
        MachiningServiceDependency.Reg(factory);
        HomeMcInitializer.Reg(factory);
        StaticInitializer.Reg(factory);
        // Segmenters are registered here, next to the parsing syntaxes that follow, on the same
        // factory as everything above.
        SingleLineSegmenter.Reg(factory);
        HeidenhainSegmenter.Reg(factory);
        InlineDelimiterSegmenter.Reg(factory);
        BlockSkipSyntax.Reg(factory);
        CsScriptSyntax.Reg(factory);
        FlagSyntax.Reg(factory);
        HeadIndexSyntax.Reg(factory);
        NamedVarAssignmentSyntax.Reg(factory);
        NumberedFlagSyntax.Reg(factory);
        ParameterizedFlagSyntax.Reg(factory);
        TapeBoundarySyntax.Reg(factory);
        FanucProgramNumberSyntax.Reg(factory);
        FanucGotoParsingSyntax.Reg(factory);
        FanucIfThenParsingSyntax.Reg(factory);
        FanucWhileDoParsingSyntax.Reg(factory);
        ShrinkIfNoDecimalPointSyntax.Reg(factory);
        TagAssignmentSyntax.Reg(factory);
        TagValueSyntax.Reg(factory);
        FloatTagValueSyntax.Reg(factory);
        IntegerTagValueSyntax.Reg(factory);
        QuoteCommentSyntax.Reg(factory);
        TailCommentSyntax.Reg(factory);
        HeadCommentSyntax.Reg(factory);
        HeidenhainBlkFormSyntax.Reg(factory);
        HeidenhainCallSyntax.Reg(factory);
        HeidenhainCyclDefSyntax.Reg(factory);
        HeidenhainFnAssignmentSyntax.Reg(factory);
        HeidenhainFnFeatureSyntax.Reg(factory);
        HeidenhainLblSyntax.Reg(factory);
        HeidenhainLnSyntax.Reg(factory);
        HeidenhainLSyntax.Reg(factory);
        HeidenhainPlaneSyntax.Reg(factory);
        HeidenhainProgramSyntax.Reg(factory);
        HeidenhainToolCallSyntax.Reg(factory);
        HeidenhainToolDefSyntax.Reg(factory);
        HeidenhainDatumSettingSyntax.Reg(factory);
        HeidenhainDatumShiftSyntax.Reg(factory);
        HeidenhainM128Syntax.Reg(factory);
        HeidenhainM140Syntax.Reg(factory);
        HeidenhainMirrorImageSyntax.Reg(factory);
        HeidenhainTcpmSyntax.Reg(factory);
        HeidenhainToleranceCyclSyntax.Reg(factory);
        HeidenhainMirrorCyclSyntax.Reg(factory);
        HeidenhainMachiningCycleSyntax.Reg(factory);
        HeidenhainCyclCallSyntax.Reg(factory);
        HeidenhainTildeTrimSyntax.Reg(factory);
        HeidenhainGotoParsingSyntax.Reg(factory);
        HeidenhainCcSyntax.Reg(factory);
        HeidenhainCSyntax.Reg(factory);
        HeidenhainApprDepSyntax.Reg(factory);
        SiemensMsgSyntax.Reg(factory);
        SiemensToolCallSyntax.Reg(factory);
        SiemensCycleCallSyntax.Reg(factory);
        SiemensFrameStatementSyntax.Reg(factory);
        SiemensQuotedStatementSyntax.Reg(factory);
        SiemensDefStatementSyntax.Reg(factory);
        SiemensLabelSyntax.Reg(factory);
        SiemensProcSyntax.Reg(factory);
        SiemensMcallSyntax.Reg(factory);
        SiemensRepeatParsingSyntax.Reg(factory);
        SiemensCallStatementSyntax.Reg(factory);
        SiemensGotoParsingSyntax.Reg(factory);
        SiemensIfParsingSyntax.Reg(factory);
        SiemensLoopParsingSyntax.Reg(factory);
        SiemensOrientationVectorSyntax.Reg(factory);
        RetainedCommonVariableReadingSyntax.Reg(factory);
        VolatileVariableReadingSyntax.Reg(factory);
        FanucLocalVariableReadingSyntax.Reg(factory);
        FanucSystemControlVariableSyntax.Reg(factory);
        VariableEvaluatorSyntax.Reg(factory);
        LocalVariableLookup.Reg(factory);
        VolatileVariableLookup.Reg(factory);
        FanucPositionVariableLookup.Reg(factory);
        FanucToolOffsetVariableLookup.Reg(factory);
        FanucSystemControlVariableLookup.Reg(factory);
        SiemensAcIcSyntax.Reg(factory);
        SiemensRParameterReadingSyntax.Reg(factory);
        HeidenhainQParameterReadingSyntax.Reg(factory);
        HeidenhainVolatileQLookup.Reg(factory);
        SiemensNamedVariableReadingSyntax.Reg(factory);
        SiemensNamedVariableLookup.Reg(factory);
        SiemensUifrVariableLookup.Reg(factory);
        SiemensUifrWritingSyntax.Reg(factory);
        SiemensSystemVariableSyntax.Reg(factory);

        // The registrations continue with the call, return, jump and loop syntaxes and the motion,
        // cycle and transform syntaxes, still on the same factory.
        SubProgramCallSyntax.Reg(factory);
        SubProgramReturnSyntax.Reg(factory);
        SiemensSubProgramCallSyntax.Reg(factory);
        SiemensSubProgramReturnSyntax.Reg(factory);
        HeidenhainSubProgramCallSyntax.Reg(factory);
        HeidenhainSubProgramReturnSyntax.Reg(factory);
        HeidenhainGotoSyntax.Reg(factory);
        SiemensRepeatSyntax.Reg(factory);
        SiemensGotoSyntax.Reg(factory);
        SiemensIfSyntax.Reg(factory);
        SiemensLoopSyntax.Reg(factory);
        FanucMacroCallSyntax.Reg(factory);
        FanucModalMacroSyntax.Reg(factory);
        FanucGotoSyntax.Reg(factory);
        FanucIfThenSyntax.Reg(factory);
        FanucWhileDoSyntax.Reg(factory);
        BackBoringSyntax.Reg(factory);
        BoringCycleSyntax.Reg(factory);
        CannedCycleResolveSyntax.Reg(factory);
        CircularMotionSyntax.Reg(factory);
        CoolantSyntax.Reg(factory);
        DrillingCycleSyntax.Reg(factory);
        DwellSyntax.Reg(factory);
        FeedrateSyntax.Reg(factory);
        FineBoringSyntax.Reg(factory);
        G43p4RtcpSyntax.Reg(factory);
        G53p1RotaryPositionSyntax.Reg(factory);
        HighSpeedPeckCycleSyntax.Reg(factory);
        IncrementalResolveSyntax.Reg(factory);
        IsoCoordinateOffsetSyntax.Reg(factory);
        IsoG68p2TiltSyntax.Reg(factory);
        IsoG68RotationSyntax.Reg(factory);
        IsoLocalCoordinateOffsetSyntax.Reg(factory);
        LinearMotionSyntax.Reg(factory);
        MachineCoordSelectSyntax.Reg(factory);
        McAbcCyclicPathSyntax.Reg(factory);
        McAbcSyntax.Reg(factory);
        McAbcXyzFallbackSyntax.Reg(factory);
        McXyzSyntax.Reg(factory);
        OrientationVectorResolveSyntax.Reg(factory);
        MCodeExpansionSyntax.Reg(factory);
        FanucPathSmoothingSyntax.Reg(factory);
        PeckDrillingCycleSyntax.Reg(factory);
        PivotTransformationSyntax.Reg(factory);
        PlaneSelectSyntax.Reg(factory);
        PolarGCodeCheckSyntax.Reg(factory);
        PolarInterpolationSyntax.Reg(factory);
        PositioningSyntax.Reg(factory);
        ProgramRxczSyntax.Reg(factory);
        ProgramEndSyntax.Reg(factory);
        ProgramEndCleanSyntax.Reg(factory);
        ProgramStopSyntax.Reg(factory);
        ProgramXyzSyntax.Reg(factory);
        ReferenceReturnSyntax.Reg(factory);
        SpindleSpeedSyntax.Reg(factory);
        SpindleDirectionFallbackSyntax.Reg(factory);
        TappingCycleSyntax.Reg(factory);
        ToolChangeSyntax.Reg(factory);
        ToolChangeMotionSyntax.Reg(factory);
        ToolHeightOffsetSyntax.Reg(factory);
        UnitModeSyntax.Reg(factory);
        SiemensCoordinateOffsetSyntax.Reg(factory);
        SiemensPathSmoothingSyntax.Reg(factory);
        SiemensCutCompModeSyntax.Reg(factory);
        SiemensStopreSyntax.Reg(factory);
        SiemensFixedPointReturnSyntax.Reg(factory);
        SiemensToolOffsetSyntax.Reg(factory);
        SiemensCircularMotionSyntax.Reg(factory);
        SiemensCycle800TiltSyntax.Reg(factory);
        SiemensProgrammableFrameSyntax.Reg(factory);
        SiemensTraoriSyntax.Reg(factory);
        SiemensPivotTransformationSyntax.Reg(factory);
        SiemensModalCycleSyntax.Reg(factory);
        HeidenhainCoordinateOffsetSyntax.Reg(factory);
        HeidenhainMotionModeSyntax.Reg(factory);
        HeidenhainToolChangeSyntax.Reg(factory);
        HeidenhainToolPreselectSyntax.Reg(factory);
        HeidenhainProgramHeaderSyntax.Reg(factory);
        HeidenhainStockDeclarationSyntax.Reg(factory);
        HeidenhainRadiusCompSyntax.Reg(factory);
        HeidenhainMFunctionSyntax.Reg(factory);
        HeidenhainPathSmoothingSyntax.Reg(factory);
        HeidenhainToolOffsetSyntax.Reg(factory);
        HeidenhainMirrorTransformSyntax.Reg(factory);
        HeidenhainPlaneTiltSyntax.Reg(factory);
        HeidenhainLnOrientationSyntax.Reg(factory);
        HeidenhainRtcpSyntax.Reg(factory);
        HeidenhainPivotTransformationSyntax.Reg(factory);
        HeidenhainCircleCenterSyntax.Reg(factory);
        HeidenhainCircularMotionSyntax.Reg(factory);
        HeidenhainCannedCycleSyntax.Reg(factory);
        HeidenhainCyclePrePositionSyntax.Reg(factory);
        HeidenhainCycleRetractSyntax.Reg(factory);
        BundleSyntax.Reg(factory);
        RadiusCompensationSyntax.Reg(factory);
        HeidenhainApproachDepartureSyntax.Reg(factory);
        ModalCarrySyntax.Reg(factory);
        CleanupSyntax.Reg(factory);
        UnconsumedCheckSyntax.Reg(factory);
        ProgramXyzBackfillSyntax.Reg(factory);
        SnapshotSyntax.Reg(factory);
        // Semantics are registered after all syntaxes, then the two other runner types, so one Reg
        // call covers every type this runner configuration can contain.
        ClLinearMcMotionSemantic.Reg(factory);
        CompoundMotionSemantic.Reg(factory);
        CoolantSemantic.Reg(factory);
        CsScriptBeginSemantic.Reg(factory);
        CsScriptEndSemantic.Reg(factory);
        MachineCoordinateStepSemantic.Reg(factory);
        McArcMotionSemantic.Reg(factory);
        McLinearMotionSemantic.Reg(factory);
        McPolarArcMotionSemantic.Reg(factory);
        McPolarLinearMotionSemantic.Reg(factory);
        SpindleSpeedSemantic.Reg(factory);
        StrokeLimitCheckSemantic.Reg(factory);
        ToolChangeSemantic.Reg(factory);
        ToolingTeleportSemantic.Reg(factory);
        GeneralCsvRunner.Reg(factory);
        NxClRunner.Reg(factory);
    }

    /// <summary>
    /// Both ends of the segment are the same FileLineCharIndex(-1, -1, 0), so the segment spans
    /// zero characters. The sentence text and the trailing string are both empty.
    /// </summary>
    private static readonly Sentence EmptySentence = new(
        string.Empty,
        new FileLineCharIndexSegment(
            new FileLineCharIndex(-1, -1, 0),
            new FileLineCharIndex(-1, -1, 0)),
        string.Empty
    );

    /// <summary>
    /// Version 0.0 is not greater than any other Version, so a configuration carrying it goes
    /// through every compatibility step whenever ApiVersion is set above 0.0.
    /// </summary>
    private static readonly ProjectApiVersion DefaultApiVersion = new(new Version(0, 0));

    /// <summary>
    /// Brings a configuration written by an older API version up to the present presets. Each step only adds
    /// what is missing, so a present configuration stays as it is. Nothing is done without a version (no brand)
    /// or when the version is not older than <see cref="ApiVersion"/>.
    /// </summary>
    private void ApplyVersionCompatibility(ProjectApiVersion? version)
    {
        // By operator precedence this reads as "version is null, or (ApiVersion is set and version
        // is not older)". When ApiVersion itself is null, every step below runs for any non-null
        // version.
        if (version is null || ApiVersion is { } current && version.Version >= current)
            return;
        // The brand is null when there is no dependency list or no CncBrandDependency in it. In
        // that case isIso is false and the Siemens test below is false.
        var brand = PipelineNcDependencyList?.OfType<CncBrandDependency>().FirstOrDefault()?.Brand;
        var isIso = brand is Hi.CncBrands.OSpecific.Fanuc or Hi.CncBrands.OSpecific.Syntec or Hi.CncBrands.OSpecific.Mazak;
        // Bundles are replaced by their direct members, so a syntax inside a BundleSyntax is
        // patched like a top-level one. The ToList snapshot is taken before any insertion, so
        // syntaxes added at the end of this method are not visited.
        var syntaxes = (NcSyntaxList ?? []).SelectMany(IEnumerable<INcSyntax> (s) => s is BundleSyntax bundle ? bundle.SyntaxList : [s]).ToList();
        // Both states start with their flags false. They are passed by ref so the helpers can set
        // them during the loop.
        ModalCarryState carry = default;
        ParamGatedState gated = default;
        // The switch takes the first case that matches. A ParameterizedFlagSyntax accepted by the
        // HasCodePrefixMatch case is therefore never offered the gated alias, even if it would
        // qualify.
        foreach (var syntax in syntaxes)
        {
            switch (syntax)
            {
                case ModalCarrySyntax carrySyntax: MarkCarryTracked(carrySyntax, ref carry); break;
                case UnitModeSyntax unitMode: RegisterUnitCodes(unitMode); break;
                // The system-control lookup is ensured only when the brand is Fanuc, Syntec or
                // Mazak.
                case VariableEvaluatorSyntax evaluator when isIso: EnsureSystemControlLookup(evaluator); break;
                case ParameterizedFlagSyntax dwell when HasCodePrefixMatch(dwell):
                    MoveIntParamToMilliseconds(dwell);
                    MoveFloatParamToMilliseconds(dwell);
                    // The second argument is true only when the configured brand is Siemens.
                    MergeFlagSyntax(dwell, brand == Hi.CncBrands.OSpecific.Siemens);
                    break;
                // Only the first flag syntax that has a CachedText312 prefix (ignoring case) and
                // lacks an exact CachedText317 prefix gets the alias. After that, IsPending blocks
                // the case for the rest of the loop.
                case ParameterizedFlagSyntax flag when !gated.IsPending && HasCodePrefixIgnoreCase(flag)
                    && !HasCodePrefix(flag, StringTable.CachedText317()):
                    EnsureParamGatedAlias(flag, ref gated);
                    break;
            }
        }
        // For ISO brands, a configuration without FanucSystemControlVariableSyntax gets a fresh
        // one placed before FanucWhileDoSyntax.
        if (isIso && !ContainsSyntax<FanucSystemControlVariableSyntax>())
            AddSyntaxBefore(typeof(FanucWhileDoSyntax), new FanucSystemControlVariableSyntax());
        // The backfill syntax is added only when some ModalCarrySyntax tracked the
        // StringTable.EN() key in the loop, and is placed after UnconsumedCheckSyntax.
        if (carry.IsEnabled && !ContainsSyntax<ProgramXyzBackfillSyntax>())
            AddSyntaxAfter(typeof(UnconsumedCheckSyntax), new ProgramXyzBackfillSyntax());
        // A modal macro present only in its Setup phase gets its Expansion counterpart inserted
        // after RadiusCompensationSyntax. If an Expansion phase already exists, nothing is added.
        if (syntaxes.Any(s => IsModalMacroInPhase(s, FanucModalMacroSyntax.SyntaxPhase.Setup))
            && !syntaxes.Any(s => IsModalMacroInPhase(s, FanucModalMacroSyntax.SyntaxPhase.Expansion)))
            AddSyntaxAfter(typeof(RadiusCompensationSyntax), FanucModalMacroSyntax.Expansion);
    }

    /// <summary>Whether a modal carry keeps the machine coordinates.</summary>
    private struct ModalCarryState { public bool IsEnabled; }

    /// <summary>Whether a flag syntax already took the gated alias.</summary>
    private struct ParamGatedState { public bool IsPending; }

    /// <summary>Delegates shared by every runner: the XML generator and the gated-alias key test.</summary>
    private sealed class DelegateCache
    {
        /// <summary>
        /// Single instance, so the generator delegate and the key predicate are bound to one shared
        /// target.
        /// </summary>
        public static readonly DelegateCache Shared = new();
        /// <summary>
        /// Forwards the generator arguments unchanged to the XML-reading constructor.
        /// </summary>
        public SoftNcRunner CreateRunner(System.Xml.Linq.XElement src, string baseDirectory, string relFile,
            IProgress<Hi.Common.Messages.IMessage> progress,
            object[] res) => new(src, baseDirectory, relFile, progress, res);
        /// <summary>
        /// Used as the predicate over alias keys, so a key differing from CachedText317 only in
        /// letter case still counts as present.
        /// </summary>
        public bool EqualsConfiguredKey(string key)
            => string.Equals(key, StringTable.CachedText317(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Leaves both the syntax and the state untouched when the EN key is not tracked. Otherwise it
    /// flags the carry as enabled and adds the key to MergeKeys once, so repeated upgrades create
    /// no duplicate.
    /// </summary>
    private static void MarkCarryTracked(ModalCarrySyntax syntax, ref ModalCarryState state)
    {
        if (!syntax.TrackedKeys.Contains(StringTable.EN()))
        {
            return;
        }
        state.IsEnabled = true;
        if (!syntax.MergeKeys.Contains(StringTable.EN()))
        {
            syntax.MergeKeys.Add(StringTable.EN());
        }
    }
    /// <summary>
    /// Adds the CachedText346 code to the inch codes and the CachedText348 code to the metric
    /// codes, each only if missing. Running it twice leaves the lists as after the first run.
    /// </summary>
    internal static void RegisterUnitCodes(UnitModeSyntax syntax)
    {
        if (!syntax.InchCodes.Contains(StringTable.CachedText346()))
        {
            syntax.InchCodes.Add(StringTable.CachedText346());
        }
        if (!syntax.MetricCodes.Contains(StringTable.CachedText348()))
        {
            syntax.MetricCodes.Add(StringTable.CachedText348());
        }
    }
    /// <summary>
    /// Any syntax that is not a ParameterizedFlagSyntax yields false. For the others, membership
    /// uses the collection's own Contains with no comparer passed.
    /// </summary>
    internal static bool HasCodePrefix(INcSyntax syntax, string code)
    {
        return syntax is ParameterizedFlagSyntax flagSyntax && flagSyntax.CodePrefixes.Contains(code);
    }
    /// <summary>
    /// Same test as HasCodePrefix, but fixed to the CachedText312 code and compared ordinally
    /// ignoring case.
    /// </summary>
    internal static bool HasCodePrefixIgnoreCase(INcSyntax syntax)
    {
        return syntax is ParameterizedFlagSyntax flagSyntax && flagSyntax.CodePrefixes.Contains(StringTable.CachedText312(), StringComparer.OrdinalIgnoreCase);
    }
    /// <summary>
    /// Marks the state pending before checking the keys, so even a syntax that already had the
    /// alias ends the search for later flags. Only when no key matches CachedText317 (ignoring
    /// case) is an alias from CachedText317 to CachedText312 written, so an existing entry is never
    /// overwritten.
    /// </summary>
    private static void EnsureParamGatedAlias(ParameterizedFlagSyntax syntax, ref ParamGatedState state)
    {
        state.IsPending = true;
        if (!syntax.ParamGatedAliases.Keys.Any(DelegateCache.Shared.EqualsConfiguredKey))
        {
            syntax.ParamGatedAliases[StringTable.CachedText317()] = StringTable.CachedText312();
        }
    }
}
