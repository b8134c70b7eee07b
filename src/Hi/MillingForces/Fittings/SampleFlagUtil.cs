/*
 * Classifies a SampleFlag as a force component: Fx, Fy and Fz give true, and every other value
 * gives false.
 */
#nullable enable
using Hi.MillingForces.RakeFaceCuttingParas;

namespace Hi.MillingForces.Fittings;

public static class SampleFlagUtil
{
    public static bool IsForce(this SampleFlag src)
    {
        return   src switch
                {
                    SampleFlag.Fx => true,
                    SampleFlag.Fy => true,
                    SampleFlag.Fz => true,
                    _ => false,
                };
    }
}
