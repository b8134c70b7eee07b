using System;

namespace DrameLio.MachiningMotionResolutionUtils
{
    /// <summary>
    /// 用于在做数值仿真计算时,对大段运动进行离散化步长分割
    /// </summary>
    public interface IMachiningMotionResolution : Common.XmlUtils.IMakeXmlSource
    {
        /// <summary>
        /// 线性分辨率（单位：mm）
        /// </summary>
        double LinearResolution_mm { get; }

        /// <summary>
        /// 旋转分辨率（单位：弧度）
        /// </summary>
        double RotaryResolution_rad { get; }

        /// <summary>
        /// 旋转分辨率（单位：度）
        /// </summary>
        double RotaryResolution_deg { get; }

        /// <summary>
        /// 角分辨率（单位：弧度）
        /// </summary>
        double RotaryAxisResolution_rad { get; }

        /// <summary>
        /// 根据运动持续的用时和位移量,获取步数
        /// </summary>
        /// <param name="duration">时长</param>
        /// <param name="travel_mm">位移</param>
        /// <returns>步长数</returns>
        int? GetStepNumByDuration(TimeSpan duration, double travel_mm);
    }
}
