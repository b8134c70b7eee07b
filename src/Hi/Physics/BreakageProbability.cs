namespace Hi.Physics;

/// <summary>Breakage probability of a loaded part from its stress ratio (used stress over the stress limit).</summary>
public static class BreakageProbability
{
    /// <summary>
    /// Weibull failure probability 1 - exp(-ratio^m) with the material's <see cref="IStructureMaterial.WeibullModulus"/> m;
    /// without a modulus the part breaks when the ratio reaches 1. NaN for a NaN ratio.
    /// </summary>
    public static double OfStressRatio(double stressRatio, IStructureMaterial? material)
    {
        if (double.IsNaN(stressRatio))
            return double.NaN;
        double ratio = Math.Max(stressRatio, 0);
        double m = material?.WeibullModulus ?? double.NaN;
        if (double.IsNaN(m) || m <= 0)
            return ratio >= 1 ? 1 : 0;
        return 1 - Math.Exp(-Math.Pow(ratio, m));
    }
}
