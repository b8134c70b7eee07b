/*
 * Builds the Fanuc word syntaxes and the default syntax list of the Fanuc runner. Each property
 * getter constructs fresh ParameterizedFlagSyntax objects. In each one, the code list, the
 * integer-parameter prefixes, the float-parameter prefixes and the terminators set which words
 * that syntax claims. G66 and G54.1 are attached through ParamGatedAliases rather than through the
 * code list. DefaultSyntaxList puts these, with the other parsing, evaluation, logic, post-logic
 * and inspection syntaxes, into five BundleSyntax groups in a fixed order, and it creates a new
 * list on every read. The shared constants VarTag, ProgramParam and CountParam tie the variable
 * tag and the P and L words of the calls together.
 */
using System.Collections.Generic;
using App.Localization;
using Hi.NcParsers.EvaluationSyntaxs;
using Hi.NcParsers.EvaluationSyntaxs.Evaluation;
using Hi.NcParsers.EvaluationSyntaxs.Fanuc;
using Hi.NcParsers.InspectionSyntaxs;
using Hi.NcParsers.Keywords.Fanuc;
using Hi.NcParsers.LogicSyntaxs;
using Hi.NcParsers.ParsingSyntaxs;
using Hi.NcParsers.ParsingSyntaxs.CommentSyntaxs;
using Hi.NcParsers.ParsingSyntaxs.Fanuc;
using Hi.NcParsers.PostLogicSyntaxs;

namespace Hi.NcParsers.Syntaxs;

/// <summary>
/// ISO (Fanuc) syntax presets: the parameterized words of the macro and sub-program calls, path
/// smoothing, RTCP and extended work offsets, and the default syntax list of the Fanuc runner.
/// </summary>
public static class FanucSyntaxUtil
{
    /// <summary>Variable tag <c>#</c>.</summary>
    public const string VarTag = "#";
    /// <summary>Program number of a call (P).</summary>
    public const string ProgramParam = "P";
    /// <summary>Repetition count of a call (L).</summary>
    public const string CountParam = "L";

    /// <summary>Argument addresses of a macro call (argument specification I).</summary>
    public static readonly string[] MacroArgumentParams = ["A", "B", "C", "D", "E", "F", "H", "I", "J", "K", "M", "Q", "R", "S", "T", "U", "V", "W", "X", "Y", "Z"];

    /// <summary>
    /// Built anew on each read from two StringTable texts. Every word syntax here passes it, except
    /// G65 and G66, which pass only the second text. The same two texts are the terminator list of
    /// the NumberedFlagSyntax at the end of the parsing bundle.
    /// </summary>
    static string[] Terminators => [StringTable.CachedText314(), StringTable.CachedText315()];

    /// <summary>G43.4 H_ : tool centre point control.</summary>
    public static ParameterizedFlagSyntax G43p4Syntax => new([], [FanucKeywords.G43p4], [], VarTag, Terminators)
    {
        IntParamPrefixes = [G43p4RtcpSyntax.OffsetParam],
    };

    /// <summary>G05.1 Q_ : AI contour control.</summary>
    public static ParameterizedFlagSyntax G05p1Syntax => new([], [FanucPathSmoothingSyntax.G05p1Code], [], VarTag, Terminators)
    {
        IntParamPrefixes = ["Q"],
    };

    /// <summary>G05 P_ : high-speed machining.</summary>
    public static ParameterizedFlagSyntax G05Syntax => new([], [FanucPathSmoothingSyntax.G05Code], [], VarTag, Terminators)
    {
        IntParamPrefixes = ["P"],
    };

    /// <summary>M98 P_ L_ : sub-program call.</summary>
    public static ParameterizedFlagSyntax M98Syntax => CallSyntax("M98");

    /// <summary>M99 P_ : return from a sub-program (to the sequence P).</summary>
    public static ParameterizedFlagSyntax M99Syntax => CallSyntax(SubProgramReturnSyntax.SubProgramReturnCode);

    /// <summary>M198 P_ L_ : sub-program call from the external memory.</summary>
    public static ParameterizedFlagSyntax M198Syntax => CallSyntax("M198");

    /// <summary>
    /// Shared builder of M98, M99 and M198. Each gets the given code, the # variable tag, the full
    /// terminator list and the integer words P and L, so the three calls are configured identically
    /// apart from their code.
    /// </summary>
    static ParameterizedFlagSyntax CallSyntax(string code) => new([], [code], [], VarTag, Terminators)
    {
        IntParamPrefixes = [ProgramParam, CountParam],
    };

    /// <summary>G65 P_ L_ arguments : non-modal macro call.</summary>
    public static ParameterizedFlagSyntax G65Syntax => new([], [FanucMacroCallSyntax.Code], [], VarTag, [StringTable.CachedText315()])
    {
        IntParamPrefixes = [ProgramParam, CountParam],
        FloatParamPrefixes = [.. MacroArgumentParams],
    };

    /// <summary>G66 P_ L_ arguments : modal macro call (recorded under the modal macro section).</summary>
    public static ParameterizedFlagSyntax G66Syntax
    {
        // A new syntax is built on each read, so a caller that changes ParamGatedAliases on one
        // instance does not affect the instance that DefaultSyntaxList builds.
        get
        {
            // The code list is empty, unlike G65, which lists its code here; the G66 alias added
            // below is the only word code this syntax carries. Its argument words are the same P,
            // L and MacroArgumentParams as those of G65.
            var syntax = new ParameterizedFlagSyntax([], [], [], VarTag, [StringTable.CachedText315()])
            {
                IntParamPrefixes = [ProgramParam, CountParam],
                FloatParamPrefixes = [.. MacroArgumentParams],
            };
            // Registers G66 under the key HiJP.Macro; without this entry the syntax lists no word
            // code anywhere.
            syntax.ParamGatedAliases["G66"] = HiJP.Macro;
            return syntax;
        }
    }

    /// <summary>G54.1 P_ : extended work offset.</summary>
    public static ParameterizedFlagSyntax G54p1Syntax
    {
        get
        {
            // Same pattern as G66: the code list is empty and G54.1 enters only through the alias
            // below. It takes the full terminator list and one integer word, the P keyword of the
            // logic syntaxes, rather than the ProgramParam constant.
            var syntax = new ParameterizedFlagSyntax([], [], [], VarTag, Terminators)
            {
                IntParamPrefixes = [LogicSyntaxs.NcNStyleKeywords.P],
            };
            // G54.1 is keyed to NcModeKeywords.S rather than to its own keyword.
            syntax.ParamGatedAliases[FanucKeywords.G54p1] = NcModeKeywords.S;
            return syntax;
        }
    }

    /// <summary>
    /// Fanuc default syntax list, grouped in the parsing, evaluation, logic, post-logic and inspection bundles.
    /// </summary>
    public static List<INcSyntax> DefaultSyntaxList =>
    [
        new BundleSyntax(StringTable.CachedText293(),
        [
            new TapeBoundarySyntax(),
            new FanucProgramNumberSyntax(),
            new QuoteCommentSyntax(),
            new HeadIndexSyntax(StringTable.CachedText341()),
            new CsScriptSyntax(),
            new BlockSkipSyntax(),
            new FanucIfThenParsingSyntax(),
            new FanucWhileDoParsingSyntax(),
            new TagAssignmentSyntax(null, [], VarTag, null),
            G43p4Syntax,
            G05p1Syntax,
            G05Syntax,
            .. new GenericSyntaxKit(VarTag).ParameterizedFlagSyntaxList,
            M98Syntax,
            M99Syntax,
            M198Syntax,
            G65Syntax,
            G66Syntax,
            G54p1Syntax,
            new FanucGotoParsingSyntax(),
            new FloatTagValueSyntax([], NcSyntaxUtil.FloatTagList, VarTag),
            new FloatTagValueSyntax([], [StringTable.CachedText157(), StringTable.CachedText321(), StringTable.CachedText151()], VarTag),
            new IntegerTagValueSyntax([], [StringTable.CachedText322(), StringTable.CachedText327(), StringTable.CachedText319(), StringTable.CachedText316()], VarTag),
            new NumberedFlagSyntax([StringTable.CachedText306()], [StringTable.CachedText314(), StringTable.CachedText315()], true),
        ]),
        new BundleSyntax(GenericSyntaxKit.VariableAccessingBundleKey,
        [
            new VariableEvaluatorSyntax()
            {
                // Each read of DefaultSyntaxList creates its own evaluator and its own five lookup
                // objects, so runners built from separate reads share no lookup instances. The
                // Fanuc position, tool-offset and system-control lookups join the local and
                // volatile ones.
                RuntimeVariableLookups =
                [
                    new LocalVariableLookup(),
                    new VolatileVariableLookup(),
                    new FanucPositionVariableLookup(),
                    new FanucToolOffsetVariableLookup(),
                    new FanucSystemControlVariableLookup(),
                ],
            },
            new FanucMacroCallSyntax(),
            new SubProgramCallSyntax(),
            new SubProgramReturnSyntax(),
            FanucModalMacroSyntax.Setup,
            new FanucIfThenSyntax(),
            new RetainedCommonVariableReadingSyntax(),
            new VolatileVariableReadingSyntax(),
            new FanucLocalVariableReadingSyntax(),
            new FanucSystemControlVariableSyntax(),
            new FanucWhileDoSyntax(),
            new FanucGotoSyntax(),
        ]),
        new BundleSyntax(GenericSyntaxKit.LogicKitBundleKey,
        [
            new PolarGCodeCheckSyntax(),
            PositioningSyntax.Default,
            UnitModeSyntax.Default,
            PlaneSelectSyntax.Default,
            new FeedrateSyntax(),
            new MCodeExpansionSyntax(),
            new SpindleSpeedSyntax(),
            new DwellSyntax(),
            new CoolantSyntax(),
            new FanucPathSmoothingSyntax(),
            new ToolChangeSyntax(),
            new ProgramEndSyntax(),
            new ProgramEndCleanSyntax(),
            new ProgramStopSyntax(),
            new IsoG68RotationSyntax(),
            new IsoG68p2TiltSyntax(),
            new G53p1RotaryPositionSyntax(),
            new ToolHeightOffsetSyntax(),
            new PolarInterpolationSyntax(),
            new ProgramRxczSyntax(),
            new McAbcSyntax(),
            new IsoCoordinateOffsetSyntax(),
            new IsoLocalCoordinateOffsetSyntax(),
            new G43p4RtcpSyntax(),
            new PivotTransformationSyntax(),
            new CannedCycleResolveSyntax { Group01CancelsCycle = true },
            new DrillingCycleSyntax(),
            new PeckDrillingCycleSyntax(),
            new HighSpeedPeckCycleSyntax(),
            new BoringCycleSyntax(),
            new FineBoringSyntax(),
            new BackBoringSyntax(),
            new TappingCycleSyntax(),
            new MachineCoordSelectSyntax(),
            IncrementalResolveSyntax.Default,
            ProgramXyzSyntax.Default,
            new ReferenceReturnSyntax(),
            new ToolChangeMotionSyntax(),
            new McXyzSyntax(),
            new McAbcXyzFallbackSyntax(),
            new McAbcCyclicPathSyntax(),
            new CircularMotionSyntax(),
            new LinearMotionSyntax(),
            new SpindleDirectionFallbackSyntax(),
            ModalCarrySyntax.Logic,
        ]),
        new BundleSyntax(GenericSyntaxKit.PostLogicBundleKey,
        [
            new RadiusCompensationSyntax(),
            ModalCarrySyntax.PostLogic,
            FanucModalMacroSyntax.Expansion,
        ]),
        new BundleSyntax(GenericSyntaxKit.InspectionBundleKey,
        [
            new UnconsumedCheckSyntax(),
            new ProgramXyzBackfillSyntax(),
        ]),
    ];
}
