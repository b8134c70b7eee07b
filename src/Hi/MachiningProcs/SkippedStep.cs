namespace Hi.MachiningProcs
{

    /// <summary>
    /// A step index mark that marks a skipped step index.
    /// </summary>
    public sealed record SkippedStep(int NextStepIndex);
}
