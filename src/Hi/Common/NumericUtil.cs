using DrameLio;

namespace Hi.Common;

public static class NumericUtil
{
    /// <summary>Whether the spindle turns in one of its two directions.</summary>
    public static bool IsRotating(SpindleDirection direction)
        => direction == SpindleDirection.Clockwise || direction == SpindleDirection.CounterClockwise;
}
