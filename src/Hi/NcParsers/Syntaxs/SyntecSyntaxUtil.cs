/*
 * Assembles the Syntec controller's default NC syntax set from Fanuc-style syntaxes and shared
 * kits. These are placed in five bundles in this order: parsing, evaluation, logical, post-logic
 * effect and inspection. The variable marker "#" from VarTag is passed to the tag assignment,
 * G05.1 flag, generic flag kit, float tag value and integer tag value syntaxes, so changing VarTag
 * changes all of them at once. DefaultSyntaxList is an expression-bodied property, so each read
 * builds a new list, with new instances for every entry written with new. Entries taken from
 * FanucSyntaxUtil, G05p1Syntax and other static members are whatever those members return on that
 * read.
 */
#nullable disable
using System.Collections.Generic;
using Hi.NcParsers.EvaluationSyntaxs;
using Hi.NcParsers.EvaluationSyntaxs.Evaluation;
using Hi.NcParsers.EvaluationSyntaxs.Fanuc;
using Hi.NcParsers.LogicSyntaxs;
using Hi.NcParsers.PostLogicSyntaxs;
using Hi.NcParsers.InspectionSyntaxs;
using Hi.NcParsers.ParsingSyntaxs;
using Hi.NcParsers.ParsingSyntaxs.CommentSyntaxs;
using Hi.NcParsers.ParsingSyntaxs.Fanuc;

namespace Hi.NcParsers.Syntaxs;

/// <summary>
/// Has no fields and keeps no state. Both properties build their results on demand, so a caller can
/// add to, remove from or reorder a returned list without changing what the next read of
/// DefaultSyntaxList returns.
/// </summary>
public static class SyntecSyntaxUtil {

    /// <summary>Syntec 變數標記 <c>#</c>。</summary>
    public const string VarTag = "#";

    /// <summary>
    /// G05.1 參數化旗標語法。
    /// </summary>
    public static ParameterizedFlagSyntax G05p1Syntax {
        // Each read creates and configures a new syntax object. DefaultSyntaxList reads this
        // property once per list it builds, so every list gets its own G05.1 syntax instance.
        get {
            // The syntax is built around the G05.1 decoder's command letter and takes the "#"
            // variable tag. It accepts the two alias spellings "OG05P" and "G05P".
            // IntParamPrefixes is set to "O" and then an empty prefix, in that order.
            var syntax = new ParameterizedFlagSyntax([], [G05p1Decoder.CommandLetter], [], VarTag, ["OG05P", "G05P"]) { IntParamPrefixes = ["O", ""] };
            // After construction, adds an entry to ParamGatedAliases keyed by the "#" tag and
            // pointing to the G05.1 command letter. This runs before the object is returned, so
            // every caller sees the entry already in place alongside the constructor's alias
            // spellings.
            syntax.ParamGatedAliases[VarTag] = G05p1Decoder.CommandLetter;
            return syntax;
        }
    }

    /// <summary>
    /// Syntec 預設語法清單，依解析、求值、邏輯、後邏輯與檢核階段分組。
    /// </summary>
    public static List<INcSyntax> DefaultSyntaxList =>
    [
        new BundleSyntax(BundleName.ParsingPhase,
        [
            new TapeBoundarySyntax(),
            new FanucProgramNumberSyntax(),
            new QuoteCommentSyntax(),
            new HeadIndexSyntax(App.Localization.StringTable.CachedText341()),
            new CsScriptSyntax(),
            new BlockSkipSyntax(),
            new FanucIfThenParsingSyntax(),
            new FanucWhileDoParsingSyntax(),
            new TagAssignmentSyntax(null, [], VarTag, null),
            FanucSyntaxUtil.G43p4Syntax,
            G05p1Syntax,
            .. new GenericSyntaxKit(VarTag).ParameterizedFlagSyntaxList,
            FanucSyntaxUtil.M98Syntax,
            FanucSyntaxUtil.M99Syntax,
            FanucSyntaxUtil.M198Syntax,
            FanucSyntaxUtil.G65Syntax,
            FanucSyntaxUtil.G66Syntax,
            FanucSyntaxUtil.G54p1Syntax,
            new FanucGotoParsingSyntax(),
            new FloatTagValueSyntax([], NcSyntaxUtil.FloatTagList, VarTag),
            new FloatTagValueSyntax([], [App.Localization.StringTable.CachedText152(), App.Localization.StringTable.CachedText154(), App.Localization.StringTable.CachedText331(), App.Localization.StringTable.CachedText157(), App.Localization.StringTable.CachedText329(), App.Localization.StringTable.CachedText151()], VarTag),
            new IntegerTagValueSyntax([], [App.Localization.StringTable.CachedText319(), App.Localization.StringTable.CachedText327(), App.Localization.StringTable.CachedText316(), App.Localization.StringTable.CachedText322(), App.Localization.StringTable.CachedText321()], VarTag),
            new NumberedFlagSyntax([App.Localization.StringTable.CachedText306()], [App.Localization.StringTable.CachedText314(), App.Localization.StringTable.CachedText315()], true),
        ]),
        new BundleSyntax(BundleName.EvaluationPhase,
        [
            new VariableEvaluatorSyntax()
            {
                // Exactly five runtime lookups are supplied, through an object initializer after
                // the evaluator is constructed. In listed order they are the local and volatile
                // variable lookups, followed by the Fanuc position, tool offset and system control
                // variable lookups. Adding or removing a lookup here changes which variable kinds
                // this evaluator is given.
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
            new SubProgramCallSyntax() { },
            new SubProgramReturnSyntax() { },
            FanucModalMacroSyntax.Setup,
            new FanucIfThenSyntax(),
            new RetainedCommonVariableReadingSyntax(),
            new VolatileVariableReadingSyntax(),
            new FanucLocalVariableReadingSyntax(),
            new FanucSystemControlVariableSyntax(),
            new FanucWhileDoSyntax(),
            new FanucGotoSyntax(),
        ]),
        new BundleSyntax(BundleName.LogicalPhase,
        [
            new LogicSyntaxs.PolarGCodeCheckSyntax(),
            PositioningSyntax.Default, // G90/G91 位置模式狀態
            new UnitModeSyntax()
            {
                InchCodes = ["G20", "G70"],
                MetricCodes = ["G21", "G71"],
            },
            PlaneSelectSyntax.Default, // G17/G18/G19 平面狀態
            new FeedrateSyntax(),
            new MCodeExpansionSyntax(),
            new SpindleSpeedSyntax(),       // S/G96/G97 主軸轉速
            new DwellSyntax(),              // G04 暫停
            new CoolantSyntax(),            // M07/M08/M09 冷卻液
            new FanucPathSmoothingSyntax(), // 路徑平滑
            new ToolChangeSyntax(),         // T/M06 刀具交換
            new ProgramEndSyntax(),
            new ProgramEndCleanSyntax(),
            new ProgramStopSyntax(),
            new IsoG68RotationSyntax(),
            new IsoG68p2TiltSyntax(),        // G68.2 傾斜面
            new G53p1RotaryPositionSyntax(),
            new ToolHeightOffsetSyntax(),// G43/G44 刀長補正
            new PolarInterpolationSyntax(),// G12.1/G13.1 極座標插值
            new ProgramRxczSyntax(),
            new McAbcSyntax(),
            new IsoCoordinateOffsetSyntax(), // G92 坐標系設定
            new IsoLocalCoordinateOffsetSyntax(), // G52 區域坐標系
            new G43p4RtcpSyntax(), // G43.4 RTCP
            new PivotTransformationSyntax(),
            new CannedCycleResolveSyntax(){ Group01CancelsCycle = true }, // 01 群組 G 碼取消固定循環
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
            new ReferenceReturnSyntax(), // G28/G29
            new ToolChangeMotionSyntax(),
            new McXyzSyntax(),
            new McAbcXyzFallbackSyntax(),
            new McAbcCyclicPathSyntax(),
            new CircularMotionSyntax(),
            new LinearMotionSyntax(),
            new SpindleDirectionFallbackSyntax(),
            ModalCarrySyntax.Logic,
        ]),
        new BundleSyntax(BundleName.PostLogicEffectPhase,
        [
            new RadiusCompensationSyntax(), // G40/G41/G42
            ModalCarrySyntax.PostLogic,
            FanucModalMacroSyntax.Expansion,
        ]),
        new BundleSyntax(BundleName.InspectionPhase,
        [
            new UnconsumedCheckSyntax(),
            new ProgramXyzBackfillSyntax(),
        ]),
    ];
}

/// <summary>
/// Positional record, so Tag, Value and OriginalText become init-only properties set through the
/// constructor. Two instances compare equal only when all three strings are equal.
/// </summary>
public record TagValue(string Tag, string Value, string OriginalText);
