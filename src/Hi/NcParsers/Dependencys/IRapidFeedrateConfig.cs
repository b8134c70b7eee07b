using Hi.Common;
using Hi.Common.XmlUtils;

namespace Hi.NcParsers.Dependencys
{
    /// <summary>
    /// 快速移动进给率配置接口
    /// 供 NC 程序解析器在执行 G00/G0 时读取
    /// </summary>
    public interface IRapidFeedrateConfig : INcDependency
    {
        /// <summary>
        /// 获取指定直线轴的快速移动速率
        /// </summary>
        /// <param name="axisName">轴名称（如 AX, AY, AZ）</param>
        /// <returns>进给速率（mm/min）</returns>
        double GetLinearAxisRapidRate_mmdmin(string axisName);

        /// <summary>
        /// 获取指定旋转轴的快速移动速率
        /// </summary>
        /// <param name="axisName">轴名称（如 AA, AB, AC）</param>
        /// <returns>进给速率（度/min）</returns>
        double GetRotaryAxisRapidRate_degdmin(string axisName);

        /// <summary>
        /// 设置快速移动进给率
        /// </summary>
        void SetLinearAxisRapidRate_mmdmin(string axisName, double value);

        /// <summary>
        /// 设置快速移动进给率
        /// </summary>
        void SetRotaryAxisRapidRate_degdmin(string axisName, double value);
    }
}
