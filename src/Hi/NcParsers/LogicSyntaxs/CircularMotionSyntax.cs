/*
 * Resolves a circular-interpolation sentence into an arc. Build reads the direction, a radius or
 * center components, and an optional circle count from the sentence's CachedText293 object. It
 * computes the center through CircularMotionMath, resolves a rotation index, and writes the result
 * with WriteMotionBlock. The start point and any missing direction come from the previous
 * sentence, so sentences must be built in list order. With IsIjkAbsolute set, center components
 * are absolute coordinates unless the sentence's pole source matches PoleSourceValue. In that
 * absolute case, each sentence stores the components it used under CircularCarryKey so the next
 * sentence can reuse any it omits. Consumed inputs are deleted from the sentence.
 */
using System;
using System.Xml.Linq;
using Hi.Common.Collections;
using Hi.Common.XmlUtils;
using Hi.Geom;
using Hi.NcParsers.Syntaxs;
using Hi.NcParsers.Dependencys;
using DrameLio;
using System.Text.Json.Nodes;
using App.Localization;
using App.Motion;

namespace Hi.NcParsers.LogicSyntaxs
{
    public class CircularMotionSyntax : ISituNcSyntax
    {
        public const string AbsoluteIjkPoleKey = "AbsoluteIjkPole";

        /// <summary>
        /// PlaneSelectSyntax is registered along with this syntax, and the default factory is used
        /// when none is given. TryAdd keeps any generator already registered under XName.
        /// </summary>
        public static void Reg(XFactory factory = null)
        {
            factory = factory ?? XFactory.Default;
            PlaneSelectSyntax.Reg(factory);
            factory.Generators.TryAdd(XName, (ele, baseDir, relFile, msgs, args) => new CircularMotionSyntax(ele));
        }

        public static string XName => StringTable.CircularMotionSyntaxName();

        /// <summary>
        /// The child element is written only when true; the constructor below reads a missing or
        /// unparsable value as false, so the two round-trip.
        /// </summary>
        public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
        {
            return new XElement(XName,
                IsIjkAbsolute ? new XElement(StringTable.CachedString926(), IsIjkAbsolute) : null);
        }

        public CircularMotionSyntax()
        {
        }

        public CircularMotionSyntax(XElement src)
        {
            IsIjkAbsolute = bool.TryParse(src.Element(StringTable.CachedString926())?.Value, out var absolute) && absolute;
        }

        /// <summary>
        /// Matching against these codes is case-insensitive everywhere in this class.
        /// </summary>
        private readonly static string[] k_dirStrs = { StringTable.ClockwiseCode(), StringTable.CounterClockwiseCode() };

        private bool m_isIjkAbsolute;
        /// <summary>
        /// I/J/K 是否为绝对圆心坐标。
        /// </summary>
        public bool IsIjkAbsolute
        {
            get => m_isIjkAbsolute;
            set => m_isIjkAbsolute = value;
        }

        public string Name => XName;

        /// <summary>
        /// 由半径或 I/J/K 解算圆心、方向与圈数，并写入句中的运动 JSON。
        /// </summary>
        public void Build(LazyLinkedListNode<SyntaxPiece> syntaxPieceNode,
            System.Collections.Generic.List<INcDependency> ncDependencyList,
            NcDiagnosticProgress ncDiagnosticProgress)
        {
            var sentenceJson = syntaxPieceNode.Value.JsonObject;

            // 已解算完毕，跳过
            if (sentenceJson[StringTable.MotionKey()] != null) return;

            // Also skips when GetOccupiedMotionEventForm reports a form for this sentence.
            if (SoftNcUtil.GetOccupiedMotionEventForm(sentenceJson) != null) return;

            var xyzOrder = sentenceJson[StringTable.CachedText293()]?.AsObject();

            // rebuilt means center components are absolute coordinates. An absolute pole falls
            // back to start-relative offsets even when IsIjkAbsolute is set.
            var rebuilt = IsIjkAbsolute && !IsAbsolutePole(sentenceJson);
            // This is null when there is no previous node, or when the previous sentence stored no
            // carry object.
            var previousSentenceCarrier = IsIjkAbsolute
                ? syntaxPieceNode.Previous?.Value.JsonObject[StringTable.CircularCarryKey()]?.AsObject()
                : null;

            // 无任何输入则无事可作
            if (!HasInput(xyzOrder))
            {
                // A sentence with no input of its own continues only when it is in rebuilt mode,
                // has carried components and no skip flag, and has an explicit target.
                if (!rebuilt || !HasIjk(previousSentenceCarrier)) return;
                if (HasSkipFlag(xyzOrder)) return;
                if (sentenceJson[StringTable.TargetXyzKey()] == null) return;
            }

            var explicitDirection = GetDirStr(sentenceJson);
            // In relative mode, a skip flag without an explicit direction ends processing here.
            if (explicitDirection == null && !IsIjkAbsolute && HasSkipFlag(xyzOrder)) return;

            // 本句未给出方向时沿用上一句的方向
            var direction = explicitDirection ?? GetPreviousDirStr(syntaxPieceNode);
            if (direction is null) return;

            // Only explicit direction flags are stripped; an inherited direction was never in this
            // sentence's flag array.
            if (explicitDirection != null)
            {
                foreach (var dirStr in k_dirStrs)
                {
                    if (xyzOrder != null)
                        SoftNcUtil.RemoveFlagFromArray(xyzOrder, dirStr);
                }
                SoftNcUtil.PruneEmptyEntries(sentenceJson);
            }

            // Any direction other than the counter-clockwise code, ignoring case, is treated as
            // clockwise.
            var isCounterClockwise = direction.Equals(StringTable.CounterClockwiseCode(), StringComparison.OrdinalIgnoreCase);

            // 获取投影平面的法向轴
            var normalDir = PlaneSelectSyntax.GetPlaneNormalDir(sentenceJson);

            // 起点取上一句的程序坐标
            var startPoint = ProgramXyzUtil.GetLastProgramXyz(syntaxPieceNode);

            // 终点缺省时取起点，并写回句中
            var endPoint = SoftNcUtil.GetVec3d(sentenceJson, StringTable.TargetXyzKey(), syntaxPieceNode.Value, ncDiagnosticProgress) ?? startPoint;
            // A missing target is filled with the start point and its machining coordinate under
            // the composed transform. The arc then ends where it starts, and later stages find a
            // target.
            if (sentenceJson[StringTable.TargetXyzKey()] is null)
            {
                SoftNcUtil.SetVec3d(sentenceJson, StringTable.TargetXyzKey(), endPoint);
                var resultLocalMtx = TransformationUtil.GetComposedTransform(sentenceJson);
                var endMachiningPoint = endPoint * resultLocalMtx;
                SoftNcUtil.SetVec3d(sentenceJson, StringTable.MachiningXyzKey(), endMachiningPoint);
            }

            // 半径、I/J/K 分量缺省或不可解析时为 null
            var radius = SoftNcUtil.GetParsedDouble(xyzOrder, StringTable.CachedText333(), syntaxPieceNode.Value, ncDiagnosticProgress);
            var yCoord = SoftNcUtil.GetParsedDouble(xyzOrder, StringTable.CachedText329(), syntaxPieceNode.Value, ncDiagnosticProgress);
            var yLowCoord = SoftNcUtil.GetParsedDouble(xyzOrder, StringTable.CachedText330(), syntaxPieceNode.Value, ncDiagnosticProgress);
            var zUpCoord = SoftNcUtil.GetParsedDouble(xyzOrder, StringTable.CachedText331(), syntaxPieceNode.Value, ncDiagnosticProgress);
            // The circle count is truncated toward zero, so 2.7 becomes 2.
            var circleCnt = SoftNcUtil.GetParsedDouble(xyzOrder, StringTable.CachedText323(), syntaxPieceNode.Value, ncDiagnosticProgress) is { } circleCntVal ? (int)circleCntVal : (int?)null;

            // ??= fills only the components this sentence omitted, taking them from the previous
            // sentence's carry.
            if (rebuilt && previousSentenceCarrier != null)
            {
                yCoord ??= SoftNcUtil.GetParsedDouble(previousSentenceCarrier, StringTable.CachedText329(), syntaxPieceNode.Value, ncDiagnosticProgress);
                yLowCoord ??= SoftNcUtil.GetParsedDouble(previousSentenceCarrier, StringTable.CachedText330(), syntaxPieceNode.Value, ncDiagnosticProgress);
                zUpCoord ??= SoftNcUtil.GetParsedDouble(previousSentenceCarrier, StringTable.CachedText331(), syntaxPieceNode.Value, ncDiagnosticProgress);
            }

            vec3d_t center;
            // A radius takes precedence over any I/J/K components given alongside it.
            if (radius.HasValue)
            {
                center = CircularMotionMath.ComputeArcCenter(startPoint, endPoint, normalDir, isCounterClockwise, radius.Value);
            }
            else
            {
                // Returning here keeps any direction-flag removal and default target already
                // written above.
                if (!yCoord.HasValue && !yLowCoord.HasValue && !zUpCoord.HasValue) return;
                center = rebuilt
                    ? CircularMotionMath.SetComponentsKeepingAxis(startPoint, normalDir, yCoord ?? double.NaN, yLowCoord ?? double.NaN, zUpCoord ?? double.NaN)
                    : CircularMotionMath.OffsetPoint(startPoint, normalDir, yCoord ?? double.NaN, yLowCoord ?? double.NaN, zUpCoord ?? double.NaN);
            }

            // In rebuilt mode the components are coordinates rather than offsets, so none is
            // passed on as a helical pitch.
            var rotationIndex = ResolveRotationIndex(radius.HasValue,
                rebuilt ? null : yCoord, rebuilt ? null : yLowCoord, rebuilt ? null : zUpCoord,
                circleCnt, startPoint, endPoint, normalDir, syntaxPieceNode.Value, ncDiagnosticProgress);

            // The inputs are removed only now, because every read of xyzOrder happens above.
            RemoveInputCircularMotionMembers(xyzOrder);
            SoftNcUtil.PruneEmptyEntries(sentenceJson);

            // When not rebuilt, an empty carry is stored; HasIjk then sees nothing, so the next
            // sentence cannot inherit older components.
            if (IsIjkAbsolute)
            {
                // 记录本句的 I/J/K，供下一句沿用
                var carried = new JsonObject();
                if (rebuilt)
                {
                    if (yCoord.HasValue) carried[StringTable.CachedText329()] = yCoord.Value;
                    if (yLowCoord.HasValue) carried[StringTable.CachedText330()] = yLowCoord.Value;
                    if (zUpCoord.HasValue) carried[StringTable.CachedText331()] = zUpCoord.Value;
                }
                sentenceJson[StringTable.CircularCarryKey()] = carried;
            }

            CircularMotionMath.WriteMotionBlock(sentenceJson, direction, center, isCounterClockwise, rotationIndex);

            // This must follow WriteMotionBlock, which creates the CachedText294 object that this
            // line indexes into.
            if (rebuilt)
                sentenceJson[StringTable.CachedText294()][StringTable.CachedString926()] = true;
        }

        /// <summary>
        /// 求解圈序号。给出半径时取程序圈数减一；否则由法向轴上的 I/J/K 螺距推算，
        /// 与程序圈数不符时给出警告。
        /// </summary>
        internal static int ResolveRotationIndex(bool hasRadius, double? iOffset, double? jOffset, double? kOffset,
            int? circleCount, vec3d_t start, vec3d_t end, int normalDir,
            ISentenceCarrier sentenceCarrier, NcDiagnosticProgress ncDiagnosticProgress)
        {
            // A null count stays null, so hasRadius with no count yields 0. A count of 3 yields
            // index 2.
            int? programmedIndex = circleCount - 1;
            if (hasRadius) return programmedIndex.GetValueOrDefault();

            // The pitch is the offset component along the plane normal; a normalDir outside 0 to 2
            // gives no pitch.
            double? pitch = normalDir switch
            {
                0 => iOffset,
                1 => jOffset,
                2 => kOffset,
                _ => null
            };

            if (pitch.HasValue && pitch.Value != 0d)
            {
                var axialDistance = end.At(normalDir) - start.At(normalDir);
                // Floor of the axial travel over the pitch. Travel 7 with pitch 2 gives floor(3.5)
                // = 3. Travel -10 with pitch -2.5 gives 4. A ratio of -0.5 gives -1.
                var turns = (int)Math.Floor(axialDistance / pitch.Value);
                // A mismatch only warns; the pitch-derived turns still win over the programmed
                // index.
                if (programmedIndex.HasValue && turns != programmedIndex.Value && ncDiagnosticProgress != null)
                {
                    var numberFormat = StringTable.RotationNumberFormat();
                    ncDiagnosticProgress.ValidationWarning(sentenceCarrier, StringTable.RotationMismatchDiagId(),
                        StringTable.RotationMismatchText1() + circleCount.Value
                        + StringTable.RotationMismatchText2() + programmedIndex.Value
                        + StringTable.RotationMismatchText3() + StringTable.RotationMismatchText4()
                        + pitch.Value.ToString(numberFormat)
                        + StringTable.RotationMismatchText5() + StringTable.RotationMismatchText6()
                        + axialDistance.ToString(numberFormat)
                        + StringTable.RotationMismatchText7() + turns
                        + StringTable.RotationMismatchText8() + turns
                        + StringTable.CachedText18());
                }
                return turns;
            }

            if (programmedIndex.HasValue) return programmedIndex.Value;
            // Without a pitch or a count, an arc whose start and end coincide in the plane is a
            // full circle and gets 1; any other arc gets 0.
            return CircularMotionMath.IsSameExceptAxis(start, end, normalDir) ? 1 : 0;
        }

        /// <summary>
        /// 从句中的标志数组取出圆弧方向字符串。
        /// </summary>
        static string GetDirStr(JsonObject json)
        {
            // The canonical k_dirStrs entry is returned rather than the flag as written, and the
            // first matching flag in the array wins.
            if (json[StringTable.CachedText293()]?.AsObject()?[StringTable.CachedText306()] is not JsonArray arr)
                return null;

            foreach (var item in arr)
            {
                var s = item?.GetValue<string>();
                if (s is null) continue;
                foreach (var dirStr in k_dirStrs)
                {
                    if (s.Equals(dirStr, StringComparison.OrdinalIgnoreCase))
                        return dirStr;
                }
            }
            return null;
        }

        /// <summary>
        /// 取上一句记录的圆弧方向。
        /// </summary>
        static string GetPreviousDirStr(LazyLinkedListNode<SyntaxPiece> syntaxPieceNode)
        {
            // Only the immediately previous sentence is read. A direction carries forward because
            // each built sentence writes its own ArcDirectionKey entry.
            var previousDirection = syntaxPieceNode.Previous?.Value.JsonObject[StringTable.ArcDirectionKey()]?.AsObject();
            var dirStr = previousDirection?[StringTable.MotionNameKey()]?.GetValue<string>();
            if (dirStr is null) return null;

            foreach (var item in k_dirStrs)
            {
                if (dirStr.Equals(item, StringComparison.OrdinalIgnoreCase))
                    return dirStr;
            }
            return null;
        }

        /// <summary>
        /// The radius counts as input here, but the circle count alone does not.
        /// </summary>
        static bool HasInput(JsonObject json)
        {
            if (json is null) return false;
            return json[StringTable.CachedText329()] != null
                || json[StringTable.CachedText330()] != null
                || json[StringTable.CachedText331()] != null
                || json[StringTable.CachedText333()] != null;
        }

        static bool HasIjk(JsonObject json)
        {
            return json != null
                && (json[StringTable.CachedText329()] != null
                    || json[StringTable.CachedText330()] != null
                    || json[StringTable.CachedText331()] != null);
        }

        static bool HasSkipFlag(JsonObject json)
        {
            return json != null
                && (SoftNcUtil.HasFlagInArray(json, StringTable.ArcSkipFlagA())
                    || SoftNcUtil.HasFlagInArray(json, StringTable.ArcSkipFlagB()));
        }

        /// <summary>
        /// Any missing link in the chain yields null, which compares as false.
        /// </summary>
        static bool IsAbsolutePole(JsonObject json)
        {
            return json[StringTable.PoleSourceKey()]?.AsObject()?[StringTable.CachedString842()]?.GetValue<string>()
                == StringTable.PoleSourceValue();
        }

        /// <summary>
        /// This also removes the circle count, which HasInput does not check.
        /// </summary>
        static void RemoveInputCircularMotionMembers(JsonObject json)
        {
            if (json is null) return;
            json.Remove(StringTable.CachedText329());
            json.Remove(StringTable.CachedText330());
            json.Remove(StringTable.CachedText331());
            json.Remove(StringTable.CachedText333());
            json.Remove(StringTable.CachedText323());
        }
    }
}
