using System;

namespace DrameLio.Acts;

/// <summary>
/// 实际机床时间动作类型。
/// </summary>
public class ActActualTimecode : IActMachineStep
{
    /// <summary>
    /// 实际机床时间。
    /// </summary>
    public TimeSpan ActualTimecode
    {
        get => actualTimecode;
        set => actualTimecode = value;
    }
    private TimeSpan actualTimecode;

    /// <summary>
    /// 构造函数。
    /// </summary>
    /// <param name="actualTime">实际机床时间。</param>
    public ActActualTimecode( TimeSpan actualTime )
    {
        ActualTimecode = actualTime;
    }

    /// <summary>
    /// 描述字符串。
    /// </summary>
    /// <returns>描述字符串。</returns>
    public override string ToString() => $@"{nameof(ActActualTimecode)} = {ActualTimecode}";
}
