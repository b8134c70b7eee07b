using System;
using System.Text.Json.Nodes;
using Hi.Common.Collections;
using Hi.NcParsers.Syntaxs;

namespace Hi.NcParsers.LogicSyntaxs
{
    /// <summary>
    /// 틸트(좌표계 회전) 모드 상태를 노드 JSON 섹션에 기록·조회하고,
    /// 모드와 회전 변환을 직전 노드에서 이월하거나 취소 코드로 되돌리는 유틸.
    /// </summary>
    public static class TiltTransformUtil
    {
        public const string TransformSource = "TiltTransform";

        /// <summary>CYCLE800 reset: the same mode as the tilt cancel code.</summary>
        public const string Reset = GCode.G69;
        /// <summary>Heidenhain tilt switched off (PLANE RESET).</summary>
        public static string ModeNone => App.Localization.StringTable.TiltModeOffText();
        // CYCLE800 parameter keys of the tilt section.
        public const string Mode = nameof(Mode), Setting = nameof(Setting), RotaryMode = nameof(RotaryMode), ReturnMode = nameof(ReturnMode);
        public const string OffsetX = nameof(OffsetX), OffsetY = nameof(OffsetY), OffsetZ = nameof(OffsetZ);
        public const string TiltX = nameof(TiltX), TiltY = nameof(TiltY), TiltZ = nameof(TiltZ);
        public const string ZeroX = nameof(ZeroX), ZeroY = nameof(ZeroY), ZeroZ = nameof(ZeroZ);

        private static readonly string TransformKey = AccumulatedState.TiltTransformSyntax;
        private static readonly string[] PlainModes = { GCode.G00, GCode.G01, GCode.G02, GCode.G03, GCode.G05, GCode.G05_2 };

        public static bool IsPlainGeometryFrame(string mode) => mode != null && Array.IndexOf(PlainModes, mode) >= 0;

        /// <summary>틸트 모드 섹션을 기록한다. additionalParams 항목은 복제되어 함께 기록된다.</summary>
        public static void WriteSection(this JsonObject json, string mode, JsonObject additionalParams = null)
        {
            var section = new JsonObject { [AccumulatedState.SyntaxMode] = mode };
            if (additionalParams != null)
            {
                foreach (var kv in additionalParams)
                {
                    section[kv.Key] = kv.Value?.DeepClone();
                }
            }
            json[TransformKey] = section;
        }

        /// <summary>틸트 행렬로 회전 변환을 추가하거나 교체한다.</summary>
        public static void ComposeRotation(this JsonObject json, Geom.mat4d_t tiltMat)
        {
            TransformationUtil.AddOrReplaceTransform(json, TransformKey, AccuToolJsonUtil.TransformRotation, tiltMat);
        }

        /// <summary>직전 노드의 틸트 섹션에서 모드를 찾는다.</summary>
        public static string FindPreviousMode(LazyLinkedListNode<SyntaxPiece> node)
        {
            var section = node.Previous?.Value.JsonObject[TransformKey]?.AsObject();
            return section == null ? null : section[AccumulatedState.SyntaxMode]?.GetValue<string>();
        }

        /// <summary>이번 노드의 틸트 섹션 모드. 섹션이 없으면 null.</summary>
        public static string GetCurrentMode(JsonObject json)
        {
            var section = json[TransformKey]?.AsObject();
            return section == null ? null : section[AccumulatedState.SyntaxMode]?.GetValue<string>();
        }

        /// <summary>직전 노드의 틸트 변환 행렬. 직전 노드가 없으면 단위행렬.</summary>
        public static Geom.mat4d_t FindPreviousTiltMat(LazyLinkedListNode<SyntaxPiece> node)
        {
            if (node.Previous == null)
            {
                return Geom.mat4d_t.Idt;
            }
            return TransformationUtil.GetTransformBySource(node.Previous.Value.JsonObject, AccumulatedState.TiltTransformSyntax);
        }

        /// <summary>
        /// 이번 노드에 틸트 모드가 없으면 직전 노드의 모드와 회전을 이월한다.
        /// 리셋 경계에서는 취소 상태와 단위 회전을 기록한다.
        /// </summary>
        public static void CarryForwardFromPrevious(LazyLinkedListNode<SyntaxPiece> syntaxPieceNode, JsonObject json)
        {
            if (syntaxPieceNode.Previous == null)
            {
                if (json[TransformKey] == null)
                {
                    WriteSection(json, GCode.G69, null);
                }
                return;
            }
            if (GetCurrentMode(json) != null)
            {
                return;
            }
            string previousMode = FindPreviousMode(syntaxPieceNode);
            if (previousMode == null || previousMode == GCode.G69)
            {
                return;
            }
            if (ProgramEndSyntax.IsResetEdge(syntaxPieceNode))
            {
                WriteSection(json, GCode.G69, null);
                ComposeRotation(json, Geom.mat4d_t.Idt);
                return;
            }
            Geom.mat4d_t previousTiltMat = FindPreviousTiltMat(syntaxPieceNode);
            WriteSection(json, previousMode, null);
            ComposeRotation(json, previousTiltMat);
        }

        /// <summary>
        /// 파싱 플래그에 틸트 취소 코드가 있으면 제거하고, 취소 상태와 단위 회전을 기록한다.
        /// </summary>
        public static bool TryHandleG69(JsonObject json, JsonObject parsing)
        {
            if (parsing == null)
            {
                return false;
            }
            if (!SoftNcUtil.HasFlagInArray(parsing, FlagTakeUtil.G("69")))
            {
                return false;
            }
            SoftNcUtil.RemoveFlagFromArray(parsing, FlagTakeUtil.G("69"));
            SoftNcUtil.PruneEmptyEntries(json);
            WriteSection(json, GCode.G69, null);
            ComposeRotation(json, Geom.mat4d_t.Idt);
            return true;
        }
    }
}
