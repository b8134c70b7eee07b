/*
 * Act that sets the spindle speed. SpindleSpeed_radds stays NaN until a value is assigned,
 * SpindleSpeed_rpm converts both ways through MathUtil, and ToString prints the rpm value.
 */
using Hi.Geom;
using App.Localization;
using App.Motion;

namespace DrameLio.Acts;

public class ActSpindleSpeed : IAct {

    public double SpindleSpeed_radds { get; set; } = double.NaN;

    public double SpindleSpeed_rpm {
        get => MathUtil.Convert_radds_To_rpm( SpindleSpeed_radds );
        set => SpindleSpeed_radds = MathUtil.Convert_rpm_To_radds( value );
    }

    public ActSpindleSpeed() {

    }

    public override string ToString() {
        return $"{SR.Spindle}{SR.OpSet}{SR.Speed}: {SpindleSpeed_rpm}{StringTable.CachedText110()}";
    }

}
