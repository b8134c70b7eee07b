using System;

namespace DrameLio.Acts;

/// <summary>
/// 实际日期时间动作类型。
/// </summary>
public class ActActualDateTime : IActMachineStep
{
    /// <summary>
    /// 实际日期时间。
    /// </summary>
    public DateTime ActualDateTime
    {
        get => actualDateTime;
        set => actualDateTime = value;
    }
    private DateTime actualDateTime;

    /// <summary>
    /// 构造函数。
    /// </summary>
    /// <param name="actualDateTime">实际日期时间。</param>
    public ActActualDateTime( DateTime actualDateTime )
    {
        ActualDateTime = actualDateTime;
    }

    /// <summary>
    /// 描述字符串。
    /// </summary>
    /// <returns>描述字符串。</returns>
    public override string ToString() => $@"{nameof(ActActualDateTime)} = {ActualDateTime:yyyy-MM-dd HH:mm:ss}";
}
