// Stand-in for the licence/lease service (Hi.Licenses): it always refuses (no lease, no steps, no plan features).
namespace Hi.Licenses
{
    /// <summary>What a play reports to the usage meter.</summary>
    public sealed class UsagePlaySnapshot
    {
        public uint[]? WorkpieceMm { get; set; }
        public double? InitResolutionMm { get; set; }
        public double? MachiningResolutionMm { get; set; }
        public List<string>? FlagIds { get; set; }
    }
}
