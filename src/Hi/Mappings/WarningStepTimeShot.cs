namespace Hi.Mappings
{
    /// <summary>Key and token names; each value is a placeholder naming its member.</summary>
    public static class WarningStepTimeShot
    {
        public const string BackwardTimecode = nameof(BackwardTimecode);
        public const string DiscardedShot = nameof(DiscardedShot);
    }
}
