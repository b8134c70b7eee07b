
namespace Hi.NcParsers.Dependencys
{
    /// <summary>
    /// 块跳过配置接口（可选接口）。
    /// 依赖项可选择实现此接口以支持 NC 程序中的 /N 块跳过功能。
    /// </summary>
    public interface IBlockSkipConfig : INcDependency
    {
        /// <summary>
        /// 判断指定层级的块跳过是否处于启用状态。
        /// </summary>
        bool IsLayerEnabled(int layer);

        /// <summary>
        /// 动态设置指定层级的块跳过状态。
        /// </summary>
        void SetLayerEnabled(int layer, bool enabled);
    }
}
