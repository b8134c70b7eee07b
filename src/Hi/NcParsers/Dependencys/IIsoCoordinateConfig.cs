using Hi.Geom;
using System.Collections.Generic;
using System.Collections.Concurrent;

namespace Hi.NcParsers.Dependencys
{
    /// <summary>
    /// ISO 坐标系偏移配置提供者接口。
    /// 用于支持工件坐标系（如 G54-G59）。
    /// 实现此接口的依赖项即可为其提供 NC 程序解析时需要的坐标系偏移值。
    /// </summary>
    public interface IIsoCoordinateConfig : INcDependency
    {
        /// <summary>
        /// 尝试获取指定坐标系的线性偏移向量。
        /// </summary>
        /// <param name="coordId">坐标系标识符，如 "G54", "G55"</param>
        /// <param name="offset">获取到的偏移向量</param>
        /// <returns>如果坐标系已设置偏移向量则返回 true，否则返回 false</returns>
        bool TryGetCoordinateOffset(string coordId, out vec3d_t offset);

        /// <summary>
        /// 设置指定坐标系的线性偏移向量。
        /// </summary>
        /// <param name="coordId">坐标系标识符</param>
        /// <param name="offset">偏移向量</param>
        void SetCoordinateOffset(string coordId, vec3d_t offset);

        /// <summary>
        /// 获取所有已配置的坐标系 ID 列表。
        /// </summary>
        IEnumerable<string> CoordinateIds { get; }
    }
}
