namespace Hi.MachiningProcs
{
    /// <summary>XML names of <see cref="MillingActRunnerConfig"/>; each value is a placeholder naming its member.</summary>
    internal static class Nms
    {
        public const string XConfig = nameof(XConfig);
        public const string EnableDeflectionTransformation = nameof(EnableDeflectionTransformation);
        public const string MachiningMotionResolution = nameof(MachiningMotionResolution);
        public const string RotaryMachiningMotionResolution = nameof(RotaryMachiningMotionResolution);
        public const string XinitSpindleTemperature = nameof(XinitSpindleTemperature);
    }
}
