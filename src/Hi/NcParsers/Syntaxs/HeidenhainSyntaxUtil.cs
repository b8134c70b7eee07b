/*
 * Assembles the Heidenhain TNC syntax pipeline as five named bundles in a fixed order. They cover
 * block parsing (tape boundaries, comments, indices, dialect block forms, assignments, flag and
 * tag-value rows), evaluation (subprogram call and return, Q-parameter evaluation with a volatile
 * lookup, jumps), logic (modes, tools, transforms, cycles, coordinate resolution, motion, modal
 * carry), post-logic (approach, departure, radius compensation) and inspection (unconsumed-word
 * check, XYZ backfill). Each read of a public property constructs a new list or row, so editing
 * what one read returns does not alter later reads. Four of the five bundles end with a snapshot
 * created disabled.
 */
using App.Localization;
using Hi.NcParsers.PostLogicSyntaxs;
using Hi.NcParsers.PostLogicSyntaxs.Heidenhain;
using Hi.NcParsers.EvaluationSyntaxs;
using Hi.NcParsers.EvaluationSyntaxs.Evaluation;
using Hi.NcParsers.EvaluationSyntaxs.Heidenhain;
using Hi.NcParsers.InspectionSyntaxs;
using Hi.NcParsers.LogicSyntaxs;
using Hi.NcParsers.LogicSyntaxs.Heidenhain;
using Hi.NcParsers.ParsingSyntaxs;
using Hi.NcParsers.ParsingSyntaxs.CommentSyntaxs;
using Hi.NcParsers.ParsingSyntaxs.Heidenhain;
using Hi.NcParsers.ParsingSyntaxs.Heidenhain.CyclDefSyntaxs;
using System.Collections.Generic;

namespace Hi.NcParsers.Syntaxs;

/// <summary>
/// Static syntax assembly for the Heidenhain TNC dialect: the shared flag and
/// tag-value rows and the <see cref="DefaultSyntaxList"/> composer.
/// </summary>
public static class HeidenhainSyntaxUtil
{
    /// <summary>Heidenhain's Q-parameter tag, exposed so call sites
    /// don't hardcode the literal.</summary>
    public const string VarTag = "Q";

    /// <summary>
    /// Heidenhain M-code flag syntax.
    /// </summary>
    public static FlagSyntax FlagSyntax => new(
        [StringTable.CachedText306()],
        [StringTable.CachedText362(), StringTable.CachedText363()])
    {
        AllowGluedFollower = true,
    };

    /// <summary>
    /// Float tag-value row for the Heidenhain dialect.
    /// </summary>
    public static FloatTagValueSyntax FTagValueSyntax => new(
        [],
        [StringTable.CachedText321()],
        StringTable.CachedText332())
    {
        // A space between tag and value token is allowed.
        AllowSpacedValue = true,
    };

    /// <summary>
    /// Heidenhain incremental-resolve keyset list, consumed by
    /// <see cref="IncrementalResolveSyntax"/>.
    /// </summary>
    public static IncrementalResolveSyntax CcAwareIncrementalResolveSyntax =>
        new(
        [
            [StringTable.CachedText293()],
            [StringTable.CachedText293(), StringTable.CachedText364()],
            [StringTable.CachedText293(), StringTable.CachedText365()],
        ]);

    /// <summary>
    /// Logic-stage <see cref="ModalCarrySyntax"/> that additionally tracks the
    /// Heidenhain-specific modal keys.
    /// </summary>
    private static ModalCarrySyntax ModalCarryLogicSyntax()
    {
        // Starts from the logic-stage preset of the modal carry and widens what it tracks.
        // DefaultSyntaxList is expression-bodied, so this helper runs again every time that
        // property is read. It feeds only the logic bundle; the post-logic bundle takes the plain
        // PostLogic preset, which does not get the keys added here.
        var carry = ModalCarrySyntax.Logic;
        // TrackedKeys holds the modal keys the carry syntax follows from block to block. The two
        // keys added here are dialect-specific table texts placed on top of whatever keys the
        // preset already lists. Any key left off this list is not carried by this logic-stage
        // instance.
        carry.TrackedKeys.Add(StringTable.CachedText366());
        carry.TrackedKeys.Add(StringTable.CachedText367());
        // The configured carry is placed near the end of the logic bundle. It comes after the
        // motion, transform, cycle and coordinate syntaxes, and before that bundle's disabled
        // snapshot. The object is returned directly, so the list item is the same instance whose
        // key set was just extended.
        return carry;
    }

    /// <summary>
    /// Default syntax list for the Heidenhain dialect.
    /// </summary>
    public static List<INcSyntax> DefaultSyntaxList => new()
    {
        new BundleSyntax(StringTable.CachedText293(),
        [
            new TapeBoundarySyntax(),
            new HeidenhainTildeTrimSyntax(),

            new HeadCommentSyntax(StringTable.CachedText368()),
            new TailCommentSyntax(StringTable.CachedText369()),
            new QuoteCommentSyntax(),
            new TailCommentSyntax(StringTable.CachedText277()),
            new HeadIndexSyntax(StringTable.CachedText17()),
            new HeadIndexSyntax(StringTable.CachedText341()),
            new CsScriptSyntax(),

            new HeidenhainMirrorImageSyntax(),

            .. new GenericSyntaxKit(StringTable.CachedText332()).ParameterizedFlagSyntaxList,

            new HeidenhainProgramSyntax(),
            new HeidenhainBlkFormSyntax(),
            new HeidenhainToolCallSyntax(),
            new HeidenhainCallSyntax(),
            new HeidenhainGotoParsingSyntax(),
            new HeidenhainLblSyntax(),
            new HeidenhainFnAssignmentSyntax(),
            new HeidenhainFnFeatureSyntax(),
            new HeidenhainCyclDefSyntax(),
            new HeidenhainDatumSettingSyntax(),
            new HeidenhainDatumShiftSyntax(),
            new HeidenhainToleranceCyclSyntax(),
            new HeidenhainMirrorCyclSyntax(),
            new HeidenhainMachiningCycleSyntax(),
            new HeidenhainCyclCallSyntax(),

            new TagAssignmentSyntax(
                null,
                [],
                StringTable.CachedText332(),
                null) { RhsDialect = NcExpressionDialect.Heidenhain },

            new HeidenhainM128Syntax(),
            new HeidenhainM140Syntax(),
            new HeidenhainTcpmSyntax(),
            new HeidenhainPlaneSyntax(),
            new HeidenhainApprDepSyntax(),
            new HeidenhainLnSyntax(),
            new HeidenhainLSyntax(),

            FlagSyntax,

            new FlagSyntax([StringTable.CachedText306()], [StringTable.CachedText370()]),

            FTagValueSyntax,

            new HeidenhainCcSyntax(),

            new HeidenhainCSyntax(),

            new HeidenhainToolDefSyntax(),

            new FloatTagValueSyntax([], NcSyntaxUtil.FloatTagList, StringTable.CachedText332()),

            new FloatTagValueSyntax([], [StringTable.CachedText321(), StringTable.CachedText151(), StringTable.CachedText333()],
                StringTable.CachedText332()),

            new IntegerTagValueSyntax([], [StringTable.CachedText322(), StringTable.CachedText327(), StringTable.CachedText319()
                                        , StringTable.CachedText316(), StringTable.CachedText323()], StringTable.CachedText332()),

            new NumberedFlagSyntax
            (
                [StringTable.CachedText306()], [StringTable.CachedText314(), StringTable.CachedText315()], true),

            new SnapshotSyntax(StringTable.CachedText342()) { IsEnabled = false },
        ]),

        new BundleSyntax(StringTable.CachedText343(),
        [
            new HeidenhainSubProgramCallSyntax(), new HeidenhainSubProgramReturnSyntax(),
            new VariableEvaluatorSyntax { Dialect = NcExpressionDialect.Heidenhain, RuntimeVariableLookups = [new HeidenhainVolatileQLookup()] }, new HeidenhainQParameterReadingSyntax(), new HeidenhainGotoSyntax()
        ]),

        new BundleSyntax(StringTable.CachedText344(),
        [
            new HeidenhainMotionModeSyntax(),
            new HeidenhainProgramHeaderSyntax(),
            new HeidenhainStockDeclarationSyntax(),
            PositioningSyntax.Default,
            new UnitModeSyntax
            {
                InchCodes = [StringTable.CachedText371(), StringTable.CachedText346()],
                MetricCodes = [StringTable.CachedText372(), StringTable.CachedText348()],
            },
            PlaneSelectSyntax.Default,
            new HeidenhainToolChangeSyntax(),
            new HeidenhainToolPreselectSyntax(),
            new HeidenhainRadiusCompSyntax(),
            new MCodeExpansionSyntax(),
            new ToolChangeSyntax(),
            new HeidenhainMFunctionSyntax(),
            new FeedrateSyntax(),
            new SpindleSpeedSyntax(),
            new CoolantSyntax(),
            new HeidenhainPathSmoothingSyntax(),
            new ProgramEndSyntax(),
            new ProgramEndCleanSyntax(),
            new ProgramStopSyntax
            {
                SupportedCodes =
                    [StringTable.CachedText373(), StringTable.CachedText370(), StringTable.CachedText374()],
            },

            new HeidenhainMirrorTransformSyntax(),
            new HeidenhainPlaneTiltSyntax(),
            new G53p1RotaryPositionSyntax(),
            new ToolHeightOffsetSyntax(),
            new HeidenhainToolOffsetSyntax(),
            new McAbcSyntax(),
            new HeidenhainLnOrientationSyntax(),
            new OrientationVectorResolveSyntax(),

            new IsoCoordinateOffsetSyntax(),
            new HeidenhainCoordinateOffsetSyntax(),
            new HeidenhainRtcpSyntax(),
            new HeidenhainPivotTransformationSyntax(),
            new HeidenhainCannedCycleSyntax(),
            CannedCycleResolveSyntax.Default,
            new DrillingCycleSyntax(),
            new PeckDrillingCycleSyntax(),
            new HeidenhainCyclePrePositionSyntax(),
            new HeidenhainCycleRetractSyntax(),
            new MachineCoordSelectSyntax
            {
                SupportedCodes = [StringTable.CachedText375(), StringTable.CachedText376()],
            },
            CcAwareIncrementalResolveSyntax,
            ProgramXyzSyntax.Default,
            new ToolChangeMotionSyntax(),
            new McXyzSyntax(),
            new McAbcXyzFallbackSyntax(),
            new McAbcCyclicPathSyntax(),

            new HeidenhainCircleCenterSyntax(),
            new HeidenhainCircularMotionSyntax(),
            new CircularMotionSyntax { IsIjkAbsolute = true },
            new LinearMotionSyntax(),
            new SpindleDirectionFallbackSyntax(),

            ModalCarryLogicSyntax(),

            new SnapshotSyntax(StringTable.CachedText349()) { IsEnabled = false },
        ]),

        new BundleSyntax(StringTable.CachedText350(),
        [
            new HeidenhainApproachDepartureSyntax(),
            new RadiusCompensationSyntax(),
            ModalCarrySyntax.PostLogic,
            new SnapshotSyntax(StringTable.CachedText351()) { IsEnabled = false },
        ]),

        new BundleSyntax(StringTable.CachedText352(),
        [
            new UnconsumedCheckSyntax(),
            new ProgramXyzBackfillSyntax(),
            new SnapshotSyntax(StringTable.CachedText353()) { IsEnabled = false },
        ]),
    };
}
