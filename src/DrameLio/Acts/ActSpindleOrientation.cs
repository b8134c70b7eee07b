/*
 * Act that turns the spindle to an angle. The angle is stored in radians, Angle_deg converts on
 * every get and set, and ToString shows degrees to two decimals.
 */
using Hi.Geom;
using App.Localization;
using App.Motion;

namespace DrameLio.Acts;

public class ActSpindleOrientation : IAct {

    public double Angle_rad { get; set; }

    public double Angle_deg {
        get => MathUtil.ToDeg( Angle_rad );
        set => Angle_rad = MathUtil.ToRad( value );
    }

    public ActSpindleOrientation() {

    }

    public ActSpindleOrientation(double angle_rad) {
        Angle_rad = angle_rad;
    }

    public override string ToString() {
        return $"{SR.Spindle}{SR.OpSet}{SR.Orientation}: {Angle_deg:0.00}{StringTable.CachedText110()}";
    }

}
