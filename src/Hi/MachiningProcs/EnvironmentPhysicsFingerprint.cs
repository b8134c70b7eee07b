namespace Hi.MachiningProcs
{
    /// <summary>Non-geometric physics environment of one run. Everything not covered by the per-subject fingerprints: equipment spindle capability curves (speed/duration contours + efficiency), ambient / coolant thermal conditions, and the runner's physics switches.</summary>
    /// <param name="Hash">Hash of the whole environment.</param>
    /// <param name="ChipStockTruncation">Runner switch: chip stock truncation in effect.</param>
    /// <param name="SpindleSlowdownFeedback">Runner switch: spindle slowdown feedback in effect.</param>
    /// <param name="SpindleCapabilityHash">Spindle capability sub-hash (0 when absent).</param>
    public sealed record EnvironmentPhysicsFingerprint(
        ulong Hash,
        bool ChipStockTruncation = false,
        bool SpindleSlowdownFeedback = false,
        ulong SpindleCapabilityHash = 0UL);
}
