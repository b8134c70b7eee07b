// Stand-in for the licence/lease service (Hi.Licenses): it always refuses (no lease, no steps, no plan features).
namespace Hi.Licenses
{
    /// <summary>Usage reporting; the stand-in is disabled and records nothing.</summary>
    public static class UsageMeter
    {
        public static bool Enabled => false;
        public static bool CollectReports => false;
        public static void Count(string name, TimeSpan elapsed) { }
        public static void PlayReset() { }
        public static void FeedbackStepCounted() { }
        public static void NotePlay(UsagePlaySnapshot snapshot) { }
    }
}
