/*
 * Defines the service a machining use case depends on, including the session state it runs
 * against. It gives read-only access to equipment, tooling, timing, colouring, NC runners,
 * diagnostic progress sinks, settings and playback, plus a few commands that act on them. The
 * per-step query and write members have default bodies, so an implementer overrides only what it
 * can supply. Callers must read a false return as "no data for this step", not as a failure. These
 * default members can be called only through an IMachiningService-typed reference, not through the
 * implementing class.
 */
using System;
using System.Collections.Generic;
using Hi.Cbtr;
using Hi.Common;
using Hi.CutterLocations.ClStrips;
using NormeTo;
using NormeTo.MachiningEquipmentUtils;
using Hi.MachiningProcs;
using Hi.Mapping;
using Hi.Coloring;
using Hi.Milling.Engagements;
using Hi.MillingForces;
using DrameLio;
using DrameLio.Tracks;
using Hi.NcParsers;
using Hi.Physics;
using Hi.SessionShellUtils;

namespace Hi.MachiningSteps
{
    /// <summary>
    /// ユースケースが依存するサービス。
    /// 実行状態(MachiningSession)はここから渡される。
    /// </summary>
    public interface IMachiningService : IGetMachiningEquipment
    {
        #region Properties

        /// <summary> 工具経路ストリップ。 </summary>
        ClStrip ClStrip { get; }

        /// <summary> 加工開始時の工具を使う機械部品集合。 </summary>
        MachiningEquipment MachiningEquipment { get; }

        /// <summary> 現在(工具交換の直前)工具位置を返すクラス。 </summary>
        MachiningToolHouse MachiningToolHouse { get; }

        /// <summary> 時間情報リスト。 </summary>
        TimeMapping TimeMapping { get; }

        /// <summary> 機械部品エレメント-色の辞書。 </summary>
        DictionaryColorGuide DictionaryColorGuide { get; }

        /// <summary> Seqなどの加工状態。 </summary>
        MachiningSession MachiningSession { get; }

        /// <summary> 再生逐次プロセスのセッション。 </summary>
        ISessionShell GetSessionShell();

        /// <summary> 自動再生逐次プロセスのランナー。 </summary>
        MachiningActRunner MachiningActRunner { get; }

        /// <summary> アクティブなランナー。 </summary>
        INcRunner ActiveNcRunner { get; }

        /// <summary> CSV 用のランナー。 </summary>
        INcRunner CsvRunner { get; }

        /// <summary> 工具経路作成ステップのランナー。 </summary>
        INcRunner ClRunner { get; }

        /// <summary> StepDiagnostic Target 直結 Progress。 </summary>
        StepDiagnosticProgress StepDiagnosticProgress { get; }

        /// <summary> AsyncNx 用 NcDiagnostic Target 直結 Progress。 </summary>
        NcDiagnosticProgress NcDiagnosticProgress { get; }

        /// <summary> NCマニュピレーション専用 NcDiagnostic TargetManager 直結 Progress。 </summary>
        NcDiagnosticProgress NcManipulationDiagnosticProgress { get; }

        /// <summary> 衝突診断(干渉検知)のマスタースイッチ。 </summary>
        bool IsCollisionDetectionEnabled { get; }

        /// <summary> エラー発生時にランナーをポーズするかどうかのフラグ。 </summary>
        bool EnablePauseOnFailure { get; }

        /// <summary> 各種データ保存場所の親フォルダの絶対パス。 </summary>
        string BaseDirectory { get; }

        /// <summary> 指定序数位置への変位アニメーションを制御するプレイヤー。 </summary>
        PacePlayer PacePlayer { get; }

        #endregion

        #region Methods

        /// <summary>
        /// NC ランナーを開始します。
        /// </summary>
        void BeginNcRunner();

        /// <summary>
        /// 工具ハウスに基づいて理想ミリング工具オフセット表を更新します。
        /// </summary>
        void UpdateIdealMillingToolOffsetTableByToolHouse();

        /// <summary>
        /// 工程の工具位置がストローク範囲内におさまっているかを確認します。
        /// </summary>
        /// <returns>
        /// ストローク範囲を満たしている場合は true。
        /// </returns>
        bool CheckStrokeLimitOnStep(int stepIndex);

        /// <summary>
        /// 描画コレクションを最後に描画した部品状態に戻します。
        /// </summary>
        void RefreshDrawing();

        /// <summary>
        /// 実行用の機械部品集合を確保します。
        /// </summary>
        void EnsureExecutionEquipment()
        {
        }

        /// <summary>
        /// By default no material-removal result is reported for any step; an implementer overrides
        /// this to return its own per-step data. The same false-with-null pattern repeats in the
        /// queries below.
        /// </summary>
        bool TryGetSubstraction(int stepIndex, out Substraction substraction)
        {
            // An out parameter must be assigned before returning, so null is set even though the
            // call reports failure.
            substraction = null;
            return false;
        }

        bool TryGetLayerMillingEngagement(int stepIndex, out LayerMillingEngagement engagement)
        {
            engagement = null;
            return false;
        }

        bool TryGetMillingForceLuggage(int stepIndex, out MillingForceLuggage luggage)
        {
            luggage = null;
            return false;
        }

        bool TryGetMillingForceBrief(int stepIndex, out MillingForceBrief brief)
        {
            brief = null;
            return false;
        }

        bool TryGetSeqPhysicsState(int stepIndex, out SeqPhysicsState brief)
        {
            brief = null;
            return false;
        }

        /// <summary>
        /// Kept as a forwarder under the old name, so overriding TryGetSeqPhysicsState alone makes
        /// both names return the same result.
        /// </summary>
        [Obsolete("Renamed to TryGetSeqPhysicsState.")]
        bool TryGetSeqPhysicsBrief(int stepIndex, out SeqPhysicsState brief)
            => TryGetSeqPhysicsState(stepIndex, out brief);

        /// <summary>
        /// By default no variable exists for any step and key, so callers get false and a null
        /// value until an implementer stores variables.
        /// </summary>
        bool TryGetStepVariable(
            int stepIndex,
            string key,
            out object value)
        {
            value = null;
            return false;
        }

        /// <summary>
        /// By default the write is discarded; with both defaults in place, a later
        /// TryGetStepVariable for the same step and key still returns false.
        /// </summary>
        void WriteStepVariable(
            int stepIndex,
            string key,
            object value)
        {
        }

        /// <summary>
        /// The batch default does not forward to WriteStepVariable, so an implementer that
        /// overrides only the single write still drops every batch. Both must be overridden for
        /// writes to persist.
        /// </summary>
        public void WriteStepVariables(IReadOnlyList<StepVariableWrite> writes)
        {
        }

        /// <summary>
        /// The expression body reads ScriptingPolicy.Current on every access, so later reads see a
        /// changed current policy unless an implementer overrides this property.
        /// </summary>
        Hi.Scripting.ScriptingPolicy ScriptingPolicy => Hi.Scripting.ScriptingPolicy.Current;

        #endregion
    }
}
