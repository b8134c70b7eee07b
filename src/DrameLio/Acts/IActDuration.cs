using System;

namespace DrameLio.Acts
{
    /// <summary>
    /// 具有持续时间的动作
    /// 此接口表示一个动作有明确的持续时间,需要实现获取和设置持续时间的方法
    /// </summary>
    public interface IActDuration : IAct
    {
        /// <summary>
        /// 动作的持续时间
        /// </summary>
        /// <value>
        /// 获取或设置动作持续时间的TimeSpan值
        /// </value>
        TimeSpan ActDuration { get; set; }
    }
}
