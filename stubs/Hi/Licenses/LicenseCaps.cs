// Stand-in for the licence/lease service (Hi.Licenses): it always refuses (no lease, no steps, no plan features).
namespace Hi.Licenses
{
    /// <summary>Caps of the licence: no steps, and the coarsest resolution (one grid cell over the reference size).</summary>
    public static class LicenseCaps
    {
        public static int StepCap => 0;
        public static long LeaseStepsLeft => 0L;
        public static bool HasResolutionCap => true;
        public static double ResolutionCapRatio => 1d;
        public static double LicensedGridWidth_mm(double referenceSize_mm) => referenceSize_mm * ResolutionCapRatio;
        public static void ResetStepCount(long stepCount) { }
    }
}
