namespace Hi.Vibration
{
    /// <summary>Column tags of a vibration shot: the same values as Hi.Mapping.MappingUtil's tags, so the data meets.</summary>
    public static class VibrationShot
    {
        public const string FileNoTag = "FileNo";
        public const string LineNoTag = "LineNo";
        public const string ActualTimecodeTag = "ActualTimecode";
        public const string ActualDateTimeTag = "ActualDateTime";
        public const string ActualTimeTag = "ActualTime";
        public const string SimTimeTag = "EndTimecode";
        public const string MachineCoordinatePrefix = "MC.";
    }
}
