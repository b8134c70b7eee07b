using Hi.CutterLocations.ClStrips;
using NormeTo;
using NormeTo.MachiningEquipmentUtils;
using Hi.Mapping;
using Hi.MachiningProcs;
using Hi.Coloring;
using Hi.Common.ParallelBulkUtils;

namespace Hi.MachiningSteps
{
    /// <summary>
    /// <see cref="MachiningSession"/> からステップへ提供する
    /// 参照・工程データの窓口を抽象化します。
    /// </summary>
    public interface IMachiningStepHost : IGetMachiningEquipment
    {
        /// <summary> 工具軌跡を取得します </summary>
        ClStrip? ClStrip { get; }

        /// <summary> 機械装置を取得します </summary>
        new MachiningEquipment MachiningEquipment { get; }

        /// <summary> 工具ハウスを取得します </summary>
        MachiningToolHouse MachiningToolHouse { get; }

        /// <summary> ミリングステップ付帯データの読み取り用リーダを取得します </summary>
        ParallelBulkReader<StepLuggage> MillingStepLuggageReader { get; }

        /// <summary> 時間対応付けを取得します </summary>
        TimeMapping? TimeMapping { get; }

        /// <summary> 色ガイドを取得します </summary>
        DictionaryColorGuide DictionaryColorGuide { get; }

        /// <summary> 加工セッションを取得します </summary>
        MachiningSession? MachiningSession { get; }
    }
}
