/*
 * Returns the 3D rake-face form of a cutting-parameter object: 3D input comes back as is, 2D input
 * is copied into a new 3D object, and any other type gives null.
 */
#nullable enable
using Hi.MillingForces.RakeFaceCuttingParas;

namespace Hi.MillingForces.Fittings;

public static class CuttingParaUtil
{
    public static RakeFaceCuttingPara3d? ToRakeFaceCuttingPara(this ICuttingPara millingPara)
    {
        switch (millingPara)
        {
            case RakeFaceCuttingPara3d cutPara3d:
                return cutPara3d;
            case RakeFaceCuttingPara2d cutPara2d:
            {
                // Zero fills the first and fourth constructor arguments; the 2D coefficients, rake
                // angle, name, note and model version carry over.
                RakeFaceCuttingPara3d newPara =
                    new RakeFaceCuttingPara3d(0, cutPara2d.ShearCuttingCoefficient, cutPara2d.ShearNormalCoefficient, 0, cutPara2d.PloughingCuttingCoefficient, cutPara2d.PloughingNormalCoefficient, cutPara2d.AnchorRakeAngle_rad)
                        {
                            Name = cutPara2d.Name,
                            Note = cutPara2d.Note,
                            PhysicsModelVersion = cutPara2d.PhysicsModelVersion,
                        };
                return newPara;
            }
        }

        return null;
    }
}
