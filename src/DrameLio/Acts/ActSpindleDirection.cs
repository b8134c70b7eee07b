/*
 * Act that sets the spindle's direction of rotation, clockwise unless changed. ActConverter stores
 * the enum value as an integer in ActKind.
 */
using App.Localization;
using App.Motion;

namespace DrameLio.Acts;

public class ActSpindleDirection : IAct {

    public SpindleDirection SpindleDirection { get; set; } = SpindleDirection.ClockWise;

    public ActSpindleDirection() {

    }

    public ActSpindleDirection(SpindleDirection spindleDirection) {
        SpindleDirection = spindleDirection;
    }

    public override string ToString() {
        return $"{SR.Spindle}{SR.OpSet}{SR.Direction}: {SpindleDirection}{StringTable.CachedText110()}";
    }

}
