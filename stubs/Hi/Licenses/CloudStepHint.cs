// Stand-in for the licence/lease service (Hi.Licenses): it always refuses (no lease, no steps, no plan features).
namespace Hi.Licenses
{
    /// <summary>The cloud's account of a step quota (never issued by the stand-in).</summary>
    public sealed record CloudStepHint(bool Verified, string? QuotaKind, uint VerifiedSessionCap, long Balance, long Cap,
        long RefillNextSteps, DateTime? RefillNextUtc, long VerifiedWeekCap);
}
