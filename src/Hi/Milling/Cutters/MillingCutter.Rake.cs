using Hi.MillingForces.Fittings;

namespace Hi.Milling.Cutters;

public partial class MillingCutter
{
    /// <summary>
    /// Shear angle on the rake face by Merchant, π/4 - (β - α)/2, with the mean span angle α of the flutes and the
    /// friction angle β = atan2(|(Kse, Ksc)|, -Ksn) of rake-face coefficients (2d: Ksc, Ksn, ...; 3d: Kse, Ksc, Ksn, ...).
    /// NaN for other parameters.
    /// </summary>
    public double GetRakeFaceShearAngle(ICuttingPara para)
    {
        if (para == null || (para.ElementNum != 4 && para.ElementNum != 6)) return double.NaN;
        int at = para.ElementNum == 6 ? 1 : 0;
        double kse = at == 1 ? para.GetElementByIndex(0) : 0;
        double beta = Math.Atan2(Math.Sqrt(kse * kse + Math.Pow(para.GetElementByIndex(at), 2)), -para.GetElementByIndex(at + 1));
        return Math.PI / 4 - (beta - GetMeanSpanAngle()) / 2;
    }
}
