/*
 * Numbers spindle directions 0 to 4; every alias shares its base value, so NotSet, None and Auto
 * compare equal.
 */
namespace DrameLio;

/// <summary>
/// 主轴转向。别名为各版本代码使用的名称。
/// </summary>
public enum SpindleDirection
{
    Auto = 0,
    NotSet = Auto,
    None = Auto,
    Clockwise = 1,
    ClockWise = Clockwise,
    CW = Clockwise,
    Cw = Clockwise,
    Forward = Clockwise,
    CounterClockwise = 2,
    CounterClockWise = CounterClockwise,
    CCW = CounterClockwise,
    Stop = 3,
    STOP = Stop,
    Stopped = Stop,
    Off = Stop,
    Fix = 4,
    KeepingTorque = Fix,
}
