/*
 * One sample of a temperature-hardness curve, a kelvin temperature paired with a Vickers hardness,
 * both plain settable numbers with no range check.
 */
namespace Hi.Physics;

/// <summary>A point of a temperature-hardness curve.</summary>
public class TemperatureVsHardness
{
    /// <summary>Temperature (K).</summary>
    public double Temperature_K { get; set; }

    /// <summary>Vickers hardness (N/mm²).</summary>
    public double VickerHardness_Ndmm2 { get; set; }

    public TemperatureVsHardness(double temperature_K, double vickerHardness_Ndmm2)
    {
        Temperature_K = temperature_K;
        VickerHardness_Ndmm2 = vickerHardness_Ndmm2;
    }

    /// <summary>
    /// Copies both values from src; a null src throws on the first property read.
    /// </summary>
    public TemperatureVsHardness(TemperatureVsHardness src) : this(src.Temperature_K, src.VickerHardness_Ndmm2) { }
}
