/*
 * Names coolant states by integer; aliases share values, so Off, AllOff and Mode1 compare equal.
 */
namespace DrameLio;

/// <summary>
/// 冷却液状态。别名为各版本代码使用的名称。
/// </summary>
public enum CoolantMode
{
    None = 0,
    Off = 1,
    AllOff = Off,
    KeepOffFlood = Off,
    Mode1 = Off,
    Through = 2,
    TemporaryOnFlood = Through,
    Mode2 = Through,
    On = 3,
    KeepOnFlood = On,
    Mode3 = On,
}
