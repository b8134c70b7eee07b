/*
 * An optional dependency exposing one read-only peck retraction distance, in millimetres, for
 * canned cycles.
 */
using Hi.Geom;
using Hi.Common;
using Hi.Common.XmlUtils;

namespace Hi.NcParsers.Dependencys
{
    /// <summary>
    /// 固定循环配置接口（可选接口）。
    /// 阶梯钻等固定循环使用的切屑排出回退距离。
    /// </summary>
    public interface ICannedCycleConfig : INcDependency
    {
        double PeckRetractionDistance_mm { get; }
    }
}
