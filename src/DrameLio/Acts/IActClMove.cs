using System.Collections.Generic;
using Hi.CutterLocations.ClPath;
using DrameLio.MachiningMotionResolutionUtils;

namespace DrameLio.Acts
{
    /// <summary>
    /// 具有刀位的动作接口
    /// </summary>
    public interface IActClMove : IAct
    {
        /// <summary>
        /// 路径
        /// </summary>
        IClPath GetClPath();

        /// <summary>
        /// 根据轴向分辨率划分步长,返回刀路点
        /// </summary>
        IEnumerable<ActClStep> GetClSteps(IMachiningMotionResolution ncResolution);
    }
}
