namespace NormeTo.Milling;


/// <summary>
/// 5 轴定位链的刀位偏置段
/// </summary>
public enum ClDeviceLeg
{
    /// <summary>
    /// 无分离链
    /// </summary>
    None,

    /// <summary>
    /// 工作台装夹顶面到程序零点
    /// </summary>
    TableMountToProgramZero,

    /// <summary>
    /// 刀尖到刀具装夹顶面
    /// </summary>
    ToolTipToToolMount,

    /// <summary>
    /// 工作台装夹顶面到刀具装夹顶面
    /// </summary>
    TableMountToToolMount
}
