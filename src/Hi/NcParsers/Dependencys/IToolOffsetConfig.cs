/*
 * Tool offset lookup keyed by a single offset number, with values in millimetres. Height and
 * radius each come as a plain getter and a Try form that reports presence through its bool return.
 */

namespace Hi.NcParsers.Dependencys
{
    /// <summary>
    /// Unlike the block skip, coordinate, rapid rate and canned cycle configs, this contract does
    /// not extend INcDependency. Its Siemens counterpart keys the same values by tool and edge
    /// numbers instead of one offset number.
    /// </summary>
    public interface IToolOffsetConfig
    {
        /// <summary>
        /// 获取设定补偿(刀具理论高度) 单位：mm
        /// </summary>
        double GetToolHeightOffset_mm(int offsetNumber);
        /// <summary>
        /// T+H补偿
        /// </summary>
        bool TryGetToolHeightOffset_mm(int offsetNumber, out double height_mm);
        /// <summary>
        /// 获取设定补偿(刀具理论半径) 单位：mm
        /// </summary>
        double GetToolRadiusOffset_mm(int offsetNumber);
        /// <summary>
        /// T+D补偿
        /// </summary>
        bool TryGetToolRadiusOffset_mm(int offsetNumber, out double radius_mm);
        /// <summary>
        /// 设置刀具补偿
        /// </summary>
        void SetToolOffset(int offsetNumber, double idealHeight_mm, double axialWear_mm, double idealRadius_mm, double radialWear_mm);
    }
}
