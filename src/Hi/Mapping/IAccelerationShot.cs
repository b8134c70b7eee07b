/*
 * Acceleration is stored in mm/s²; the other two properties convert through m/s² to g with 9.81,
 * so 9810 mm/s² reads as 9.81 m/s² and 1 g.
 */
using Hi.Geom;
using Hi.Physics;


namespace Hi.Mapping;

public interface IAccelerationShot : ITimeShot, ITimecoded
{
    vec3d_t Acceleration_mmds2 { get; set; }

    // [mm/s^2] ⇒ [m/s^2]
    public vec3d_t Acceleration_mds2
    {
        get => Acceleration_mmds2 / 1000.0;
        set => Acceleration_mmds2 = value * 1000.0;
    }

    // [m/s^2] ⇒ [G]
    public vec3d_t Acceleration_g
    {
        get => Acceleration_mds2 / 9.81;
        set => Acceleration_mds2 = value * 9.81;
    }

}
