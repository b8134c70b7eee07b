namespace Hi.Physics
{
    public static class TemperatureUtil
    {
        public const double ZeroCelsius_K = 273.15;

        public static double CtoK(double temperature_C) => temperature_C + ZeroCelsius_K;

        public static double KtoC(double temperature_K) => temperature_K - ZeroCelsius_K;
    }
}
