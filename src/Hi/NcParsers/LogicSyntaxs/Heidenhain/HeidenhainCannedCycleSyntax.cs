/*
 * Rewrites each parsed line's Heidenhain cycle definitions and cycle calls into ISO canned-cycle
 * entries inside that line's JSON. Build runs once per line node. It strips direct ISO cycle
 * codes, then turns a cycle definition into a converted cycle through ParseCycleToJo, or inherits
 * the previous line's cycle. It then reads the modal and single call flags and passes any call to
 * ApplyCycle, which writes the call result and the target cycle parameters. The active cycle and
 * the last call positions are carried forward by deep-cloning them from the previous node's JSON,
 * and a reset edge drops both. Relative call coordinates are resolved by the ApplyValueCorrection
 * overloads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using System.Xml.Linq;
using App.Localization;
using Hi.Common;
using Hi.Common.Collections;
using Hi.Common.Messages;
using Hi.Common.XmlUtils;
using Hi.Geom;
using Hi.NcParsers.Dependencys;
using Hi.NcParsers.Keywords.Generic;
using Hi.NcParsers.Syntaxs;

namespace Hi.NcParsers.LogicSyntaxs.Heidenhain
{
    /// <summary>ヘーデンハイン固定サイクル定義を ISO 固定サイクルへ変換し, サイクル呼出ブロックへ展開する.</summary>
    public class HeidenhainCannedCycleSyntax : ISituNcSyntax
    {
        #region プロパティ

        /// <summary>
        /// 部品目のXML要素名
        /// </summary>
        public static string XName => StringTable.aKP();

        #endregion

        #region 公開プロパティ

        /// <summary>M99 フラグ名.</summary>
        public const string M99Flag = "M99";

        #endregion

        #region 公開メソッド

        /// <summary>
        /// Registers a generator under XName that builds a parameterless instance and ignores the
        /// source element; TryAdd leaves an existing registration under the same name in place.
        /// </summary>
        public static void Reg(XFactory? factory = null)
        {
            // A null factory falls back to the shared default factory.
            factory ??= XFactory.Default;

            factory.Generators.TryAdd(XName, (XElement src, string baseDirectory, string relFile, IProgress<IMessage>? progress, object[]? args)
                => new HeidenhainCannedCycleSyntax());
        }

        #endregion

        public HeidenhainCannedCycleSyntax()
        {
        }

        /// <summary>
        /// The syntax carries no settings, so nothing is read from the element.
        /// </summary>
        public HeidenhainCannedCycleSyntax(XElement src)
        {
        }

        /// <summary>
        /// プロジェクトファイルへＸＭＬ要素に変換する
        /// </summary>
        /// <param name="baseDirectory"></param>
        /// <param name="relFile"></param>
        /// <param name="exhibitionOnly">True：展示専用フォーマットで出力する</param>
        /// <returns></returns>
        public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
        {
            // With no settings to persist, the element is written empty, which matches the
            // constructor that reads nothing from it.
            return new XElement(XName);
        }

        public string Name => XName;

        /// <summary>
        /// Edits the current line's JSON in place and relies on the previous node having already
        /// been built, since it reads the cycle and position state that node stored.
        /// </summary>
        public void Build(LazyLinkedListNode<SyntaxPiece> syntaxPieceNode, List<INcDependency> ncDependencyList, NcDiagnosticProgress? ncDiagnosticProgress)
        {
            var jo = syntaxPieceNode.Value.JsonObject;
            // May be null when the line has no such section; every later read of it is
            // null-conditional, or is guarded by a flag that can only be set when it exists.
            var cpcJo = jo[StringTable.CachedText293()]?.AsObject();
            var piece = syntaxPieceNode.Value;

            // ISO 固定サイクルの直接指令は非対応として除去する
            if (cpcJo != null)
            {
                // Each ISO canned-cycle code written directly on the line is removed with its own
                // warning, and empty containers are pruned after each removal.
                foreach (string code in IsoKeywords.CannedCycleCodes)
                {
                    if (cpcJo[code] is JsonObject)
                    {
                        cpcJo.Remove(code);
                        SoftNcUtil.PruneEmptyEntries(jo);
                        ncDiagnosticProgress?.UnsupportedWarningFmt(piece, StringTable.aKp(), FormattableStringFactory.Create(StringTable.aKQ(), code), null);
                    }
                }
            }

            // At a reset edge nothing is inherited, so both the carried cycle and the carried call
            // positions start out null.
            bool isResetEdge = ProgramEndSyntax.IsResetEdge(syntaxPieceNode);
            JsonObject? cycle = null;
            // The previous node's cycle object is only read here and is deep-cloned before any
            // change, so edits on this line never reach earlier lines.
            JsonObject? previousCycle = isResetEdge ? null : syntaxPieceNode.Previous?.Value.JsonObject[StringTable.Vo()] as JsonObject;
            JsonObject? definitionJo = cpcJo?[StringTable.agi()] as JsonObject;
            if (definitionJo != null)
            {
                // The definition is consumed from the line whether or not it converts.
                cpcJo!.Remove(StringTable.agi());
                // A missing cycle number reads as 0; 0 is not in LRight, so ParseCycleToJo reports
                // it as an unsupported number and returns a cycle marked invalid.
                int number = definitionJo[StringTable.Ws()]?.GetValue<int>() ?? 0;
                // A number in LRight is only warned about and does not replace the active cycle;
                // for example, defining cycle 9 while cycle 200 is active keeps cycle 200 in
                // effect.
                if (Array.IndexOf(LRight, number) >= 0)
                {
                    ncDiagnosticProgress?.UnsupportedWarningFmt(piece, StringTable.aKq(), FormattableStringFactory.Create(StringTable.aKR(), number), null);
                    if (previousCycle != null)
                        cycle = (JsonObject)previousCycle.DeepClone();
                }
                else
                {
                    cycle = ParseCycleToJo(definitionJo, piece, ncDiagnosticProgress);
                }
                // Called once the definition entry has been taken off the section, in case that
                // left the section empty.
                SoftNcUtil.PruneEmptyEntries(jo);
            }
            else if (previousCycle != null)
            {
                cycle = (JsonObject)previousCycle.DeepClone();
            }

            // The call positions stored by the previous line are cloned so that ApplyCycle can
            // update them through its ref parameter without touching the earlier line.
            JsonObject? previousValues = isResetEdge ? null : syntaxPieceNode.Previous?.Value.JsonObject[StringTable.VO()] as JsonObject;
            JsonObject? values = previousValues != null ? (JsonObject)previousValues.DeepClone() : null;

            bool isModalCallFlag = false;
            bool isSingleCallFlag = false;
            if (cpcJo != null)
            {
                // Each flag is removed from the line once read, so a later syntax does not see it
                // again.
                if (SoftNcUtil.HasFlagInArray(cpcJo, StringTable.aKr()))
                {
                    SoftNcUtil.RemoveFlagFromArray(cpcJo, StringTable.aKr());
                    isModalCallFlag = true;
                }
                if (SoftNcUtil.HasFlagInArray(cpcJo, StringTable.CachedText324()))
                {
                    SoftNcUtil.RemoveFlagFromArray(cpcJo, StringTable.CachedText324());
                    isSingleCallFlag = true;
                }
            }
            // A modal call flag with no cycle in effect only warns; otherwise the cycle is marked
            // modal, and the mark is carried to later lines through the cycle object stored at the
            // end.
            if (isModalCallFlag)
            {
                if (cycle == null)
                    ncDiagnosticProgress?.ValidationWarning(piece, StringTable.aKS(), StringTable.aKs(), null);
                else
                    cycle[StringTable.aKT()] = true;
            }

            var callJo = cpcJo?[StringTable.afd()]?.AsObject();
            bool isModalActive = cycle?[StringTable.aKT()]?.GetValue<bool>() ?? false;
            // Any of the three axis keys on the line counts as motion that can trigger a modal
            // call.
            bool hasAxisMotion = cpcJo?[StringTable.CachedText152()] != null
                || cpcJo?[StringTable.CachedText153()] != null
                || cpcJo?[StringTable.CachedText154()] != null;
            bool hasConflictingEntry = cpcJo?[StringTable.afb()] != null;
            bool hadSingleCallFlag = isSingleCallFlag;
            // A single call on a line that also holds the conflicting entry is recorded as a
            // rejected call result, carrying the cycle number when one is known, and the single
            // call is dropped.
            if (isSingleCallFlag && hasConflictingEntry)
            {
                var rejected = new JsonObject { [StringTable.Ep()] = StringTable.CachedText324() };
                if (cycle?[StringTable.Ws()]?.GetValue<int>() is int cycleNumber)
                    rejected[StringTable.Ws()] = cycleNumber;
                rejected[StringTable.CachedString832()] = true;
                jo[StringTable.CachedString856()] = rejected;
                ncDiagnosticProgress?.UnsupportedWarning(piece, StringTable.aKt(), StringTable.aKU(), null);
                isSingleCallFlag = false;
            }

            // A modal call fires only on motion lines with no explicit call, no single call and no
            // conflicting entry; for example, an active modal cycle followed by a line with only
            // an X move calls the cycle at that X.
            bool isModalCall = isModalActive && hasAxisMotion && !hasConflictingEntry && callJo == null && !isSingleCallFlag;
            bool applied = false;
            if (callJo != null || isSingleCallFlag || isModalCall)
                applied = ApplyCycle(jo, cpcJo, cycle, callJo, isSingleCallFlag, piece, ncDiagnosticProgress, syntaxPieceNode, ref values);

            // Any single call flag, even a rejected one, ends modal mode; if the modal and single
            // call flags appear on the same line, the modal mark set above is cleared again here.
            if (hadSingleCallFlag && cycle != null)
                cycle[StringTable.aKT()] = false;

            // When nothing was applied and the previous line produced an ISO canned cycle, the
            // StringTable.eT() flag is added once to the nested flags array, creating the array if
            // needed.
            if (!applied && FollowsCannedCycle(syntaxPieceNode))
            {
                var nested = SoftNcUtil.GetOrCreateNestedObject(jo);
                if (nested[StringTable.CachedText306()] is not JsonArray flags)
                {
                    flags = new JsonArray();
                    nested[StringTable.CachedText306()] = flags;
                }
                if (!SoftNcUtil.HasFlagInArray(nested, StringTable.eT()))
                    flags.Add(StringTable.eT());
            }

            // Storing the cycle and positions on this line is what lets the next line inherit
            // them.
            if (cycle != null)
                jo[StringTable.Vo()] = cycle;
            if (values != null)
                jo[StringTable.VO()] = values;
        }

        #region 静的メソッド

        /// <summary>モーダル送り速度のキー.</summary>
        public const string ModalFeedrateKey = "ModalFeedrate";
        /// <summary>M89 フラグ名.</summary>
        public const string M89Flag = "M89";

        /// <summary>
        /// 非対応として警告するサイクル番号
        /// </summary>
        private static readonly int[] LRight = { 8, 9, 10, 11, 13, 19, 26, 220, 221 };

        /// <summary>直前の行が固定サイクルの呼出であるかを判定する.</summary>
        private static bool FollowsCannedCycle(LazyLinkedListNode<SyntaxPiece> node)
        {
            // Reads the code recorded in the previous line's output object; a missing object or
            // code gives null and therefore false.
            string? cpc = node.Previous?.Value.JsonObject[StringTable.eu()]?.AsObject()[StringTable.Ep()]?.GetValue<string>();
            return cpc != null && cpc != StringTable.eT() && Array.IndexOf(IsoKeywords.CannedCycleCodes, cpc) >= 0;
        }

        /// <summary>有効なサイクル定義を当該行に適用し, 変換先の ISO サイクルを出力する. 適用できた場合は true.</summary>
        private bool ApplyCycle(JsonObject jo, JsonObject? cpcJo, JsonObject? cycle, JsonObject? callJo, bool isSingleCall,
            ISentenceCarrier carrier, NcDiagnosticProgress? diag, LazyLinkedListNode<SyntaxPiece> node, ref JsonObject? values)
        {
            // The context is a struct passed by ref to the correction helpers, so the start point
            // they cache lazily is shared across all three axes of this call.
            CycleContext ctx = default;
            ctx.SourceNode = node;
            // With no explicit call, the code is the single call or modal call code; an explicit
            // call uses one of two codes, depending on whether its StringTable.afF() entry is
            // present.
            string callCode = callJo == null
                ? (isSingleCall ? StringTable.CachedText324() : StringTable.aKr())
                : callJo[StringTable.afF()] != null
                    ? StringTable.aKu()
                    : StringTable.afd();
            if (callJo != null)
            {
                SoftNcUtil.RemoveFlagFromArray(cpcJo!, StringTable.DZ());
            }
            var callResult = new JsonObject { [StringTable.Ep()] = callCode };
            if (callJo != null)
            {
                // The explicit call's six position entries are copied as written, before any
                // correction; the X, Y and Z entries are overwritten below once they have been
                // parsed.
                foreach (var col in new[] { StringTable.CachedText152(), StringTable.CachedText153(), StringTable.CachedText154(), StringTable.CachedText155(), StringTable.CachedText156(), StringTable.CachedText157() })
                {
                    if (callJo[col] is JsonNode colNode) callResult[col] = colNode.DeepClone();
                }
                cpcJo!.Remove(StringTable.afd());
            }
            callResult[StringTable.aKV()] = jo[StringTable.CachedText217()] is JsonObject sourceJo ? sourceJo.DeepClone() : null;
            // The call result is written before any checks, so even a rejected call leaves a
            // record on the line.
            jo[StringTable.CachedString856()] = callResult;

            // Each early return marks the call result as rejected, prunes emptied entries and
            // returns false, so Build then skips nothing but may add the follow-up flag.
            if (callJo?[StringTable.afe()] != null)
            {
                callResult[StringTable.CachedString832()] = true;
                SoftNcUtil.PruneEmptyEntries(jo);
                diag?.UnsupportedWarning(carrier, StringTable.aKv(), StringTable.aKW(), null);
                return false;
            }
            if (cycle == null)
            {
                callResult[StringTable.CachedString832()] = true;
                SoftNcUtil.PruneEmptyEntries(jo);
                diag?.ValidationWarningFmt(carrier, StringTable.aKw(), FormattableStringFactory.Create(StringTable.aKX(), callCode), null);
                return false;
            }
            int number = cycle[StringTable.Ws()]?.GetValue<int>() ?? 0;
            callResult[StringTable.Ws()] = number;
            // Cycles from ParseCycleToJo are marked valid only when all of their required
            // parameters were found, so missing parameters end up here.
            if (cycle[StringTable.aKx()]?.GetValue<bool>() != true)
            {
                callResult[StringTable.CachedString832()] = true;
                SoftNcUtil.PruneEmptyEntries(jo);
                diag?.UnsupportedWarningFmt(carrier, StringTable.aKY(), FormattableStringFactory.Create(StringTable.aKy(), callCode, number), null);
                return false;
            }
            string? targetCode = cycle[StringTable.Ep()]?.GetValue<string>();
            var parameters = cycle[StringTable.CachedText211()]?.AsObject();
            if (targetCode == null || parameters == null)
            {
                callResult[StringTable.CachedString832()] = true;
                SoftNcUtil.PruneEmptyEntries(jo);
                return false;
            }
            // The parameters are cloned so that the call positions written into them do not change
            // the carried cycle definition.
            var target = (JsonObject)parameters.DeepClone();
            // The line's raw argument text tells the correction helpers which axes were written in
            // relative form.
            ctx.RawArguments = jo[StringTable.EX()]?.AsObject();
            ctx.StartPoint = null;

            // An explicit call resolves relative axes against the stored call positions and
            // records the resolved positions; a flag or modal call instead reads the axes from the
            // line's section and removes them.
            if (callJo != null)
            {
                var state = new CycleArgState
                {
                    Values = values,
                    MissingAxes = new List<string>(),
                    NeedsPositionCheck = false
                };
                double? x = null;
                double? y = null;
                double? z = null;
                if (SoftNcUtil.GetParsedDouble(callJo, StringTable.CachedText152(), carrier, diag) is double rawX)
                {
                    x = ApplyValueCorrection(StringTable.CachedText152(), rawX, ref ctx, ref state);
                    target[StringTable.CachedText152()] = x.Value;
                    callResult[StringTable.CachedText152()] = x.Value;
                }
                if (SoftNcUtil.GetParsedDouble(callJo, StringTable.CachedText153(), carrier, diag) is double rawY)
                {
                    y = ApplyValueCorrection(StringTable.CachedText153(), rawY, ref ctx, ref state);
                    target[StringTable.CachedText153()] = y.Value;
                    callResult[StringTable.CachedText153()] = y.Value;
                }
                if (SoftNcUtil.GetParsedDouble(callJo, StringTable.CachedText154(), carrier, diag) is double rawZ)
                {
                    // Z goes only to the call result, not to the cycle parameters, because the
                    // depth comes from the cycle definition.
                    z = ApplyValueCorrection(StringTable.CachedText154(), rawZ, ref ctx, ref state);
                    callResult[StringTable.CachedText154()] = z.Value;
                }
                // Axes that were relative but had no stored call position produce one warning that
                // lists all of them.
                if (state.MissingAxes.Count > 0)
                {
                    string names = string.Join(StringTable.adk(), state.MissingAxes.Select(axis => StringTable.CachedText329() + axis));
                    string axes = string.Join(StringTable.adk(), state.MissingAxes);
                    diag?.ValidationWarningFmt(carrier, StringTable.aKZ(), FormattableStringFactory.Create(StringTable.aKz(), names, axes), null);
                }
                if (state.NeedsPositionCheck)
                {
                    // When a relative axis was resolved against a stored position, the stored X or
                    // Y is compared with the current program position; a gap greater than 1e-9
                    // means the tool moved since the last call and gives a warning.
                    vec3d_t start = ctx.StartPoint ??= ProgramXyzUtil.GetLastProgramXyz(ctx.SourceNode);
                    bool moved = (state.Values![StringTable.CachedText152()]?.GetValue<double>() is double prevX && Math.Abs(prevX - start.X) > 1e-9)
                        || (state.Values[StringTable.CachedText153()]?.GetValue<double>() is double prevY && Math.Abs(prevY - start.Y) > 1e-9);
                    if (moved)
                        diag?.ValidationWarningFmt(carrier, StringTable.akA(), FormattableStringFactory.Create(StringTable.aka()), null);
                }
                // The resolved positions are stored back through the ref parameter, and Build
                // writes them onto the line for the next call.
                state.Values ??= new JsonObject();
                if (x is double valueX)
                    state.Values[StringTable.CachedText152()] = valueX;
                if (y is double valueY)
                    state.Values[StringTable.CachedText153()] = valueY;
                if (z is double valueZ)
                    state.Values[StringTable.CachedText154()] = valueZ;
                values = state.Values;
            }
            else
            {
                if (SoftNcUtil.GetParsedDouble(cpcJo!, StringTable.CachedText152(), carrier, diag) is double rawX)
                {
                    target[StringTable.CachedText152()] = ApplyValueCorrection(StringTable.CachedText152(), rawX, ref ctx);
                    cpcJo!.Remove(StringTable.CachedText152());
                }
                if (SoftNcUtil.GetParsedDouble(cpcJo!, StringTable.CachedText153(), carrier, diag) is double rawY)
                {
                    target[StringTable.CachedText153()] = ApplyValueCorrection(StringTable.CachedText153(), rawY, ref ctx);
                    cpcJo!.Remove(StringTable.CachedText153());
                }
                if (SoftNcUtil.GetParsedDouble(cpcJo!, StringTable.CachedText154(), carrier, diag) is double rawZ)
                {
                    callResult[StringTable.CachedText154()] = ApplyValueCorrection(StringTable.CachedText154(), rawZ, ref ctx);
                    cpcJo!.Remove(StringTable.CachedText154());
                }
            }
            // The converted cycle goes into the nested output object under its ISO code, and the
            // call result names that same code.
            SoftNcUtil.GetOrCreateNestedObject(jo)[targetCode] = target;
            callResult[StringTable.akB()] = targetCode;
            return true;
        }

        /// <summary>相対指令の値を現在のプログラム位置で補正する。</summary>
        private static double ApplyValueCorrection(string key, double value, ref CycleContext ctx)
        {
            // Only an axis whose raw argument equals the StringTable.Ex() marker is relative; any
            // other value is returned unchanged.
            if (ctx.RawArguments?[key]?.GetValue<string>() != StringTable.Ex())
            {
                return value;
            }
            // The program position is fetched at most once per call and then cached in the
            // context; for example, relative X 5 with a last program X of 3 gives 8.
            var last = ctx.StartPoint ??= ProgramXyzUtil.GetLastProgramXyz(ctx.SourceNode);
            return key switch
            {
                _ when key == StringTable.CachedText152() => value + last.X,
                _ when key == StringTable.CachedText153() => value + last.Y,
                _ => value + last.Z
            };
        }
        /// <summary>相対指令の値を直前のサイクル位置で補正する。直前の値が無い軸は記録し, プログラム位置で補正する。</summary>
        private static double ApplyValueCorrection(string key, double value, ref CycleContext ctx, ref CycleArgState state)
        {
            if (ctx.RawArguments?[key]?.GetValue<string>() != StringTable.Ex())
            {
                return value;
            }
            // A stored call position takes priority; for example, relative X 5 after a call at X
            // 10 gives 15, and also requests the position check in ApplyCycle.
            if (state.Values?[key]?.GetValue<double>() is double master)
            {
                state.NeedsPositionCheck = true;
                return value + master;
            }
            // With no stored value the axis is recorded as missing and is resolved against the
            // program position instead.
            state.MissingAxes.Add(key);
            return ApplyValueCorrection(key, value, ref ctx);
        }

        /// <summary>サイクル定義をサイクル番号に応じて ISO 固定サイクルの定義へ変換する.</summary>
        private static JsonObject ParseCycleToJo(JsonObject cycleJo, ISentenceCarrier src, NcDiagnosticProgress? diag)
        {
            // The result always carries the number and starts out invalid and non-modal, so every
            // failure path can return it as is.
            int number = cycleJo[StringTable.Ws()]?.GetValue<int>() ?? 0;
            var srcJo = cycleJo[StringTable.CachedText211()]?.AsObject();
            var jo = new JsonObject
            {
                [StringTable.Ws()] = number,
                [StringTable.aKx()] = false,
                [StringTable.aKT()] = false
            };
            var missing = new List<string>();
            string? targetCode;
            JsonObject? cycleParams;

            switch (number)
            {
                case 232: // 正面フライス加工
                    {
                        // The outer Need records the named parameter as missing when it is absent,
                        // so all required parameters are checked before the conversion is
                        // abandoned.
                        double? retract = Need(Need(227, ref srcJo), StringTable.akD(), missing);
                        double? depth = Need(Need(386, ref srcJo), StringTable.akd(), missing);
                        if (missing.Count > 0)
                        {
                            cycleParams = null;
                            targetCode = null;
                            break;
                        }
                        cycleParams = new JsonObject();
                        targetCode = StringTable.fv();
                        // The optional start X and Y are emitted only when present.
                        if (Need(225, ref srcJo) is double startX)
                            cycleParams[StringTable.CachedText152()] = startX;
                        if (Need(226, ref srcJo) is double startY)
                            cycleParams[StringTable.CachedText153()] = startY;
                        cycleParams[StringTable.CachedText154()] = depth!.Value;
                        cycleParams[StringTable.CachedText333()] = retract!.Value;
                        if (Need(207, ref srcJo) is double feed)
                            cycleParams[StringTable.CachedText321()] = feed;
                        break;
                    }
                case 200: // ドリリング
                case 251:
                case 252:
                case 253:
                    {
                        double? setup = Need(Need(200, ref srcJo), StringTable.akb(), missing);
                        double? depth = Need(Need(201, ref srcJo), StringTable.akC(), missing);
                        double? surface = Need(Need(203, ref srcJo), StringTable.akc(), missing);
                        if (missing.Count > 0)
                        {
                            cycleParams = null;
                            targetCode = null;
                            break;
                        }
                        cycleParams = new JsonObject();
                        double? peck = Need(202, ref srcJo);
                        double? dwell = Need(211, ref srcJo);
                        // Pecking applies only when the peck step is shorter than the absolute
                        // depth; for example, peck 5 with depth -20 pecks, while peck 25 or no
                        // peck at all drills in a single pass.
                        bool isPecking = peck.HasValue && peck.Value < Math.Abs(depth!.Value);
                        // Without pecking, a positive dwell selects the dwell variant only for
                        // cycle 200; a null dwell compares as not greater than 0.
                        targetCode = !isPecking
                            ? (dwell > 0 && number == 200 ? StringTable.fW() : StringTable.fv())
                            : StringTable.fw();
                        // Depth and setup clearance are offsets from the surface; for example,
                        // surface 0, depth -20 and setup 2 give Z -20 and a retract of 2.
                        cycleParams[StringTable.CachedText154()] = surface!.Value + depth!.Value;
                        cycleParams[StringTable.CachedText333()] = surface.Value + setup!.Value;
                        if (isPecking)
                        {
                            cycleParams[StringTable.CachedText332()] = peck!.Value;
                            if (dwell > 0)
                                cycleParams[StringTable.CachedText316()] = dwell.Value * 1000d;
                        }
                        else if (targetCode == StringTable.fW())
                        {
                            cycleParams[StringTable.CachedText316()] = dwell!.Value * 1000d;
                        }
                        if (Need(206, ref srcJo) is double feed)
                            cycleParams[StringTable.CachedText321()] = feed;
                        break;
                    }
                default:
                    // Unsupported numbers return at once, so they never reach the
                    // missing-parameter warning below.
                    diag?.UnsupportedWarningFmt(src, StringTable.akE(), FormattableStringFactory.Create(StringTable.ake(), number), null);
                    return jo;
            }

            if (missing.Count > 0)
            {
                // The warning lists the names of every missing required parameter, joined by the
                // StringTable.CachedText96() separator.
                diag?.UnsupportedWarningFmt(src, StringTable.akF(), FormattableStringFactory.Create(StringTable.akf(), number, string.Join(StringTable.CachedText96(), missing)), null);
                return jo;
            }
            jo[StringTable.Ep()] = targetCode;
            jo[StringTable.CachedText211()] = cycleParams;
            // Only a fully converted cycle is marked valid, which ApplyCycle requires before it
            // will apply it.
            jo[StringTable.aKx()] = true;
            return jo;
        }

        /// <summary>値が無ければパラメータ名を不足一覧へ加える.</summary>
        private static double? Need(double? value, string key, List<string> missing)
        {
            // Passes the value through unchanged, so it can wrap a lookup while still recording
            // absence.
            if (value == null) missing.Add(key);
            return value;
        }

        /// <summary>サイクルパラメータ Q{番号} の値を読む.</summary>
        private static double? Need(int key, ref JsonObject? srcJo)
        {
            // The key is the StringTable.CachedText332() prefix followed by the number; an absent
            // key gives null.
            if (srcJo?[$"{StringTable.CachedText332()}{key}"] is not JsonNode node) return null;
            return JsonUtil.GetDouble(node);
        }

        #endregion

        /// <summary>補正計算で共有する行の情報.</summary>
        private struct CycleContext
        {
            public JsonObject? RawArguments;
            public vec3d_t? StartPoint;
            public LazyLinkedListNode<SyntaxPiece> SourceNode;
        }

        /// <summary>サイクル呼出時の位置値の収集状態.</summary>
        private struct CycleArgState
        {
            public JsonObject? Values;
            public bool NeedsPositionCheck;
            public List<string> MissingAxes;
        }
    }
}
