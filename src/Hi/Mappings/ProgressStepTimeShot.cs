namespace Hi.Mappings
{
    /// <summary>Key and token names; each value is a placeholder naming its member.</summary>
    public static class ProgressStepTimeShot
    {
        public const string MappingStepTimeShot = nameof(MappingStepTimeShot);
    }
}
