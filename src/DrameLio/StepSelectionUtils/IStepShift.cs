using Hi.CutterLocations.ClStrips;
using Hi.Common.XmlUtils;

namespace DrameLio.StepSelectionUtils;

/// <summary>
/// 步顺序移位工具
/// </summary>
public interface IStepShift : IMakeXmlSource
{
    /// <summary>
    /// 获取移位的步
    /// </summary>
    /// <param name="host">宿主</param>
    /// <param name="originalStepIndex">原步下标</param>
    /// <returns>移位的步下标</returns>
    int GetShiftedStepIndex(ClStrip host, int originalStepIndex);
}
