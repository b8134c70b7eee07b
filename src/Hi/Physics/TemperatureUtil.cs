namespace Hi.Physics;

/// <summary>Temperature unit conversions.</summary>
public static class TemperatureUtil
{
    /// <summary>0 °C in K.</summary>
    public const double ZeroCelsius_K = 273.15;

    /// <summary>Celsius to Kelvin.</summary>
    public static double CtoK(double temperature_C) => temperature_C + ZeroCelsius_K;

    /// <summary>Kelvin to Celsius.</summary>
    public static double KtoC(double temperature_K) => temperature_K - ZeroCelsius_K;
}
