using Hi.Geom;
using Hi.MillingForces.ProfileMillingParas;
using Xunit;

namespace Hi.Tests;

public partial class ForceTests
{
    [Fact]
    public void ProfileMapTakesTheBottomShearFromTheBottomPara()
    {
        var map = new ProfileMillingParaMap(LocalProfileMillingPara.Ti6Al4V, LocalProfileMillingPara.Ti6Al4V_Altintas2001);
        // Bottom shear coefficients are the bottom para's Ks (848.9, 2172.1, -725.07), not its Kp.
        Assert.Equal(new vec3d_t(848.9, 2172.1, -725.07), map.BottomShearParas[0]);
    }
}
