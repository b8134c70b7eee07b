namespace Hi.Mappings
{
    /// <summary>Key and token names; each value is a placeholder naming its member.</summary>
    public static class TimeMappingRes
    {
        public const string CallTimeShotByRelFile_Error_NotFound = nameof(CallTimeShotByRelFile_Error_NotFound);
        public const string Common_Error = nameof(Common_Error);
        public const string Common_BaseDirectoryNotSet = nameof(Common_BaseDirectoryNotSet);
        public const string TimeMapping_System_TodoProgress = nameof(TimeMapping_System_TodoProgress);
    }
}
