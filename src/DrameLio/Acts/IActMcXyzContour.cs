using System.Collections.Generic;
using DrameLio.MachiningMotionResolutionUtils;

namespace DrameLio.Acts
{
    /// <summary>
    /// XYZ坐标系下的运动轮廓接口
    /// </summary>
    public interface IActMcXyzContour : IAct
    {
        /// <summary>
        /// 获取运动过程中的XYZ坐标步骤
        /// </summary>
        /// <returns>返回XYZ坐标步骤的集合</returns>
        IEnumerable<ActMcXyzStep> GetActMcXyzSteps(IMachiningMotionResolution ncResolution);
    }
}
