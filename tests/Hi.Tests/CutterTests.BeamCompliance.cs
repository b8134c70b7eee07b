using Hi.Milling.Cutters;
using Xunit;

namespace Hi.Tests;

public partial class CutterTests
{
    [Fact]
    public void BeamComplianceAtALoadHeightIsTheCantileverOfTheRemainingLength()
    {
        var cutter = Cutter(10, 0, 20);
        cutter.InnerBeamProfile = new ConstRatioProfile(1);
        cutter.ExposedHeight_mm = 30;
        double e = cutter.BeamMaterial.ElasticModulus_GPa, i = Math.PI * Math.Pow(5, 4) / 4;
        // A unit load 10 mm above the tip bends the 20 mm above it: (L - a)^3 / (3 E I).
        Assert.Equal(Math.Pow(20, 3) / (3 * e * i), cutter.GetBeamCompliance().GetBendingPara_umdN(10), 9);
    }
}
