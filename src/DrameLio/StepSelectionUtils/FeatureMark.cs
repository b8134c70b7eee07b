using System;

namespace DrameLio.StepSelectionUtils
{
    /// <summary>
    /// 步长的特征标记(位掩码)。
    /// </summary>
    [Flags]
    public enum FeatureMark
    {
        /// <summary>
        /// 无任何特征标记
        /// </summary>
        None = 0,

        /// <summary>
        /// 刀库换刀特征
        /// </summary>
        ToolChange = 1 << 0,

        /// <summary>
        /// 旋转轴回转特征
        /// </summary>
        RotaryIndexing = 1 << 1,

        /// <summary>
        /// 工件坐标系变化特征
        /// </summary>
        WorkOffsetChange = 1 << 2,

        /// <summary>
        /// 程序段号特征
        /// </summary>
        SequenceNumber = 1 << 3,
    }
}
