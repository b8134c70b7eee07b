/*
 * Assembles the Siemens-dialect setup for the NC parser as factory properties: a flag syntax, a
 * generic syntax kit, a dwell syntax and a default ordered syntax list. DefaultSyntaxList draws on
 * the other three. It spreads the kit's ParameterizedFlagSyntaxList into its first bundle and
 * places FlagSyntax and DwellSyntax at fixed positions. Every property builds new objects on each
 * read, so callers share no state and may change what they receive without touching other parsers.
 * The list groups syntaxes into five bundles, taken in turn from the parsing, evaluation, logic,
 * post-logic and inspection namespaces.
 */
using System.Collections.Generic;
using System.Linq;
using App.Localization;
using Hi.NcParsers.Keywords.Generic;

namespace Hi.NcParsers.Syntaxs;
/// <summary>
/// Static and stateless: besides the two constants, every member is a getter that constructs fresh
/// instances, so members can be read in any order and give the same configuration.
/// </summary>
public static class SiemensSyntaxUtil {
    /// <summary>
    /// Being a const, "R" is copied into each compiled caller, so a change here reaches other
    /// assemblies only after they are rebuilt.
    /// </summary>
    public const string VarTag = "R";

    /// <summary>
    /// Alternatives are tried left to right. They are a dollar name with an optional single
    /// bracketed index free of ']' and '=' (e.g. $AA_X[1]), an underscore-led word (_ABC), a
    /// letter-led word holding at least one underscore (MY_VAR), or one letter followed by digits
    /// (R10, after the third alternative fails for lack of an underscore). The pattern has no
    /// anchors or word boundaries of its own.
    /// </summary>
    public const string NamedIdentPattern = @"\$\w+(?:\[[^\]=]*\])?|_\w+|[A-Za-z]\w*_\w*|[A-Za-z]\d+";

    public static ParsingSyntaxs.FlagSyntax FlagSyntax {
        get {
            // Each read builds a new FlagSyntax from a one-entry leading list and sixteen
            // StringTable texts. The same leading text also opens the NumberedFlagSyntax near the
            // end of the first bundle.
            return new([StringTable.CachedText306()], [
                StringTable.CachedText394(),
                StringTable.CachedText395(),
                StringTable.CachedText396(),
                StringTable.CachedText397(),
                StringTable.CachedText398(),
                StringTable.CachedText399(),
                StringTable.CachedText400(),
                StringTable.CachedText401(),
                StringTable.CachedText402(),
                StringTable.CachedText403(),
                StringTable.CachedText404(),
                StringTable.CachedText405(),
                StringTable.CachedText406(),
                StringTable.CachedText407(),
                StringTable.CachedText408(),
                StringTable.CachedText409(),
            ]);
        }
    }


    /// <summary>
    /// Kit's ParameterizedFlagSyntaxList is spread into the first bundle of DefaultSyntaxList, so
    /// the cycle codes and dwell prefixes set here shape that list.
    /// </summary>
    public static GenericSyntaxKit Kit {
        get {
            // The constructor text is the same one passed as the trailing argument to the
            // tag-value, tag-assignment and parameterized-flag syntaxes in DefaultSyntaxList.
            // Where plus ToList copies IsoKeywords.CannedCycleCodes without every entry equal to
            // the CachedText413 code, leaving the shared ISO list itself unchanged. That code is
            // instead listed, with CachedText414, in the dedicated ParameterizedFlagSyntax of the
            // first bundle, which adds its own float parameter prefixes.
            var r = new GenericSyntaxKit(StringTable.CachedText333()) {
                CannedCycleCodes = IsoKeywords.CannedCycleCodes
                    .Where(d => d != StringTable.CachedText413()).ToList(),
                DwellParamPrefixes = [
                    StringTable.CachedText321(),
                        StringTable.CachedText151(),
                ],
                DwellMillisecondsPrefixes = [],
            };
            // Kit is rebuilt on each read, so property changes made to a returned kit stay with
            // that instance.
            return r;
        }
    }

    /// <summary>
    /// Each read returns a new DwellSyntax; the third bundle takes one instance, placed between the
    /// spindle speed and coolant syntaxes.
    /// </summary>
    public static LogicSyntaxs.DwellSyntax DwellSyntax {
        get {
            // The seconds and spindle-revolution prefixes reuse the two texts listed in Kit's
            // DwellParamPrefixes, and milliseconds prefixes are empty in both places. The two
            // definitions therefore stay matched only if they are edited together.
            var r = new LogicSyntaxs.DwellSyntax() {
                SecondsPrefixes = [StringTable.CachedText321()],
                MillisecondsPrefixes = [],
                SpindleRevPrefixes = [StringTable.CachedText151()],
            };
            return r;
        }
    }

    /// <summary>
    /// The list is rebuilt on every read. In the first bundle, the spread inserts the kit's
    /// parameterized flag syntaxes ahead of the dedicated ParameterizedFlagSyntax, FlagSyntax and
    /// the general FloatTagValueSyntax over NcSyntaxUtil.FloatTagList. NamedVarAssignmentSyntax and
    /// TagAssignmentSyntax receive the same five-text list, and most tag-value and assignment
    /// syntaxes use the Siemens right-hand-side dialect. The second bundle's
    /// VariableEvaluatorSyntax is given the named-variable and UIFR lookups, in that order. Every
    /// bundle except the second ends with a SnapshotSyntax created with IsEnabled false.
    /// </summary>
    public static List<INcSyntax> DefaultSyntaxList => new([
        new BundleSyntax(StringTable.CachedText293(), [
            new ParsingSyntaxs.TapeBoundarySyntax(),
            new ParsingSyntaxs.CommentSyntaxs.TailCommentSyntax(StringTable.CachedText277()),
            new ParsingSyntaxs.HeadIndexSyntax(StringTable.CachedText341()),
            new ParsingSyntaxs.CsScriptSyntax(),
            new ParsingSyntaxs.BlockSkipSyntax(),
            new ParsingSyntaxs.Siemens.SiemensLabelSyntax(),
            new ParsingSyntaxs.Siemens.SiemensProcSyntax(),
            new ParsingSyntaxs.Siemens.SiemensFrameStatementSyntax(),
            new ParsingSyntaxs.Siemens.SiemensMsgSyntax(),
            new ParsingSyntaxs.Siemens.SiemensToolCallSyntax(),
            new ParsingSyntaxs.Siemens.SiemensMcallSyntax(),
            new ParsingSyntaxs.Siemens.SiemensCycleCallSyntax(),
            new ParsingSyntaxs.Siemens.SiemensRepeatParsingSyntax(),
            new ParsingSyntaxs.Siemens.SiemensGotoParsingSyntax(),
            new ParsingSyntaxs.Siemens.SiemensIfParsingSyntax(),
            new ParsingSyntaxs.Siemens.SiemensLoopParsingSyntax(),
            new ParsingSyntaxs.Siemens.SiemensCallStatementSyntax(),
            new ParsingSyntaxs.Siemens.SiemensQuotedStatementSyntax(),
            new ParsingSyntaxs.Siemens.SiemensDefStatementSyntax(),
            new ParsingSyntaxs.Siemens.SiemensOrientationVectorSyntax(),
            new ParsingSyntaxs.FloatTagValueSyntax([], [StringTable.CachedText410()], StringTable.CachedText333()) {
                AllowEqualsForm = true,
                RhsDialect = Hi.NcParsers.EvaluationSyntaxs.Evaluation.NcExpressionDialect.Siemens,
            },
            new ParsingSyntaxs.IntegerTagValueSyntax([], [StringTable.CachedText411()], StringTable.CachedText333()) {
                AllowEqualsForm = true,
                RhsDialect = Hi.NcParsers.EvaluationSyntaxs.Evaluation.NcExpressionDialect.Siemens,
            },
            new ParsingSyntaxs.NamedVarAssignmentSyntax(null, [
                StringTable.CachedText314(),
                StringTable.CachedText315(),
                StringTable.CachedText321(),
                StringTable.CachedText151(),
                StringTable.CachedText322(),
                                ],
                StringTable.CachedText412()) {
                RhsDialect = Hi.NcParsers.EvaluationSyntaxs.Evaluation.NcExpressionDialect.Siemens,
            },
            new ParsingSyntaxs.TagAssignmentSyntax(null, [], StringTable.CachedText333(), [
                StringTable.CachedText314(),
                StringTable.CachedText315(),
                StringTable.CachedText321(),
                StringTable.CachedText151(),
                StringTable.CachedText322(),
                            ]) {
                RhsDialect = Hi.NcParsers.EvaluationSyntaxs.Evaluation.NcExpressionDialect.Siemens,
            },
            ..Kit.ParameterizedFlagSyntaxList,
            new ParsingSyntaxs.ParameterizedFlagSyntax([], [
                StringTable.CachedText413(),
                StringTable.CachedText414(),
                ], [], StringTable.CachedText333(), [
                StringTable.CachedText314(),
                StringTable.CachedText315(),
                ]) {
                FloatParamPrefixes = [
                    StringTable.CachedText152(),
                    StringTable.CachedText153(),
                    StringTable.CachedText154(),
                    StringTable.CachedText155(),
                    StringTable.CachedText156(),
                    StringTable.CachedText157(),
                    StringTable.CachedText321(),
            ],
            },
            FlagSyntax,
            new ParsingSyntaxs.FloatTagValueSyntax([], NcSyntaxUtil.FloatTagList, StringTable.CachedText333()) {
                AllowEqualsForm = true,
                RhsDialect = Hi.NcParsers.EvaluationSyntaxs.Evaluation.NcExpressionDialect.Siemens,
            },
            new ParsingSyntaxs.FloatTagValueSyntax([], [
                StringTable.CachedText321(),
                StringTable.CachedText151(),
                StringTable.CachedText332(),
                StringTable.CachedText328(),
                Keywords.Siemens.SiemensKeywords.CrTag], StringTable.CachedText333()) {
                AllowEqualsForm = true,
                RhsDialect = Hi.NcParsers.EvaluationSyntaxs.Evaluation.NcExpressionDialect.Siemens,
            },
            new ParsingSyntaxs.IntegerTagValueSyntax([], [
                StringTable.CachedText322(),
                StringTable.CachedText327(),
                StringTable.CachedText319(),
                StringTable.CachedText316(),
                ], StringTable.CachedText333()),
            new ParsingSyntaxs.NumberedFlagSyntax([StringTable.CachedText306()], [
            StringTable.CachedText314(),
            StringTable.CachedText315(),
            ], true),
            new Hi.NcParsers.InspectionSyntaxs.SnapshotSyntax(StringTable.CachedText342()) {IsEnabled = false},
        ]),
        new BundleSyntax(StringTable.CachedText343(), [
            new Hi.NcParsers.EvaluationSyntaxs.Siemens.SiemensSubProgramCallSyntax(),
            new Hi.NcParsers.EvaluationSyntaxs.Siemens.SiemensSubProgramReturnSyntax(),
            new Hi.NcParsers.EvaluationSyntaxs.Siemens.SiemensRepeatSyntax(),
            new Hi.NcParsers.EvaluationSyntaxs.Siemens.SiemensAcIcSyntax(),
            new Hi.NcParsers.EvaluationSyntaxs.VariableEvaluatorSyntax() {
                Dialect = Hi.NcParsers.EvaluationSyntaxs.Evaluation.NcExpressionDialect.Siemens,
                RuntimeVariableLookups = [
                    new Hi.NcParsers.EvaluationSyntaxs.Siemens.SiemensNamedVariableLookup(),
                    new Hi.NcParsers.EvaluationSyntaxs.Siemens.SiemensUifrVariableLookup(),
                ],
            },
            new Hi.NcParsers.EvaluationSyntaxs.Siemens.SiemensIfSyntax(),
            new Hi.NcParsers.EvaluationSyntaxs.Siemens.SiemensLoopSyntax(),
            new Hi.NcParsers.EvaluationSyntaxs.Siemens.SiemensGotoSyntax(),
            new Hi.NcParsers.EvaluationSyntaxs.Siemens.SiemensRParameterReadingSyntax(),
            new Hi.NcParsers.EvaluationSyntaxs.Siemens.SiemensNamedVariableReadingSyntax(),
            new Hi.NcParsers.EvaluationSyntaxs.Siemens.SiemensUifrWritingSyntax(),
            new Hi.NcParsers.EvaluationSyntaxs.Siemens.SiemensSystemVariableSyntax(),
        ]),
        new BundleSyntax(StringTable.CachedText344(), [
            Hi.NcParsers.LogicSyntaxs.PositioningSyntax.Default,
            new Hi.NcParsers.LogicSyntaxs.UnitModeSyntax() {
                InchCodes = [StringTable.CachedText346(), StringTable.CachedText415()],
                MetricCodes = [StringTable.CachedText416(), StringTable.CachedText348()],
            },
            Hi.NcParsers.LogicSyntaxs.PlaneSelectSyntax.Default,
            new Hi.NcParsers.LogicSyntaxs.FeedrateSyntax(),
            new Hi.NcParsers.LogicSyntaxs.MCodeExpansionSyntax(),
            new Hi.NcParsers.LogicSyntaxs.SpindleSpeedSyntax(),
            DwellSyntax,
            new Hi.NcParsers.LogicSyntaxs.CoolantSyntax(),
            new Hi.NcParsers.LogicSyntaxs.Siemens.SiemensPathSmoothingSyntax(),
            new Hi.NcParsers.LogicSyntaxs.Siemens.SiemensCutCompModeSyntax(),
            new Hi.NcParsers.LogicSyntaxs.Siemens.SiemensStopreSyntax(),
            new Hi.NcParsers.LogicSyntaxs.ToolChangeSyntax(),
            new Hi.NcParsers.LogicSyntaxs.ProgramEndSyntax(),
            new Hi.NcParsers.LogicSyntaxs.ProgramEndCleanSyntax(),
            new Hi.NcParsers.LogicSyntaxs.ProgramStopSyntax(),
            new Hi.NcParsers.LogicSyntaxs.Siemens.SiemensCycle800TiltSyntax(),
            new Hi.NcParsers.LogicSyntaxs.Siemens.SiemensProgrammableFrameSyntax(),
            new Hi.NcParsers.LogicSyntaxs.ToolHeightOffsetSyntax(),
            new Hi.NcParsers.LogicSyntaxs.Siemens.SiemensToolOffsetSyntax(),
            new Hi.NcParsers.LogicSyntaxs.McAbcSyntax(),
            new Hi.NcParsers.LogicSyntaxs.IsoCoordinateOffsetSyntax(),
            new Hi.NcParsers.LogicSyntaxs.Siemens.SiemensCoordinateOffsetSyntax(),
            new Hi.NcParsers.LogicSyntaxs.Siemens.SiemensTraoriSyntax(),
            new Hi.NcParsers.LogicSyntaxs.Siemens.SiemensPivotTransformationSyntax(),
            new Hi.NcParsers.LogicSyntaxs.Siemens.SiemensModalCycleSyntax(),
            Hi.NcParsers.LogicSyntaxs.CannedCycleResolveSyntax.Default,
            new Hi.NcParsers.LogicSyntaxs.DrillingCycleSyntax(),
            new Hi.NcParsers.LogicSyntaxs.PeckDrillingCycleSyntax(),
            new Hi.NcParsers.LogicSyntaxs.HighSpeedPeckCycleSyntax(),
            new Hi.NcParsers.LogicSyntaxs.BoringCycleSyntax(),
            new Hi.NcParsers.LogicSyntaxs.FineBoringSyntax(),
            new Hi.NcParsers.LogicSyntaxs.BackBoringSyntax(),
            new Hi.NcParsers.LogicSyntaxs.TappingCycleSyntax() {
                SupportedCodes = [StringTable.CachedText417()],
            },
            new Hi.NcParsers.LogicSyntaxs.MachineCoordSelectSyntax() {
                SupportedCodes = [StringTable.CachedText375(), StringTable.CachedText418(), StringTable.CachedText396()],
            },
            Hi.NcParsers.LogicSyntaxs.IncrementalResolveSyntax.Default,
            Hi.NcParsers.LogicSyntaxs.ProgramXyzSyntax.Default,
            new Hi.NcParsers.LogicSyntaxs.Siemens.SiemensFixedPointReturnSyntax(),
            new Hi.NcParsers.LogicSyntaxs.ToolChangeMotionSyntax(),
            new Hi.NcParsers.LogicSyntaxs.McXyzSyntax(),
            new Hi.NcParsers.LogicSyntaxs.McAbcXyzFallbackSyntax(),
            new Hi.NcParsers.LogicSyntaxs.McAbcCyclicPathSyntax(),
            new Hi.NcParsers.LogicSyntaxs.Siemens.SiemensCircularMotionSyntax(),
            new Hi.NcParsers.LogicSyntaxs.LinearMotionSyntax(),
            new Hi.NcParsers.LogicSyntaxs.SpindleDirectionFallbackSyntax(),
            Hi.NcParsers.PostLogicSyntaxs.ModalCarrySyntax.Logic,
            new Hi.NcParsers.InspectionSyntaxs.SnapshotSyntax(StringTable.CachedText349()) {IsEnabled = false},
        ]),
        new BundleSyntax(StringTable.CachedText350(), [
            new Hi.NcParsers.PostLogicSyntaxs.RadiusCompensationSyntax(),
            Hi.NcParsers.PostLogicSyntaxs.ModalCarrySyntax.PostLogic,
            new Hi.NcParsers.InspectionSyntaxs.SnapshotSyntax(StringTable.CachedText351()) {IsEnabled = false},
        ]),
        new BundleSyntax(StringTable.CachedText352(), [
            new Hi.NcParsers.InspectionSyntaxs.UnconsumedCheckSyntax(),
            new Hi.NcParsers.InspectionSyntaxs.ProgramXyzBackfillSyntax(),
            new Hi.NcParsers.InspectionSyntaxs.SnapshotSyntax(StringTable.CachedText353()) {IsEnabled = false},
        ]),
    ]);
}
