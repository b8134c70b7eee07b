// Stand-in for the licence/lease service (Hi.Licenses): it always refuses (no lease, no steps, no plan features).
namespace Hi.Licenses
{
    /// <summary>Lease state as the licence service reports it. The stand-in holds no lease.</summary>
    public static class LeaseSource
    {
        public static LeaseState State => LeaseState.Expired;
        public static string? StopReason => null;
        public static CloudStepHint? CloudStepHint => null;
        public static DateTime? FeedbackWeekResetUtc => null;
        public static long FeedbackStepsLeft => 0L;
        public static bool FeedbackModeInPlan => false;
        public static void TakeFeedbackStep() { }
    }
}
