namespace Hi.NcParsers.LogicSyntaxs.Heidenhain
{
    /// <summary>Key and token names; each value is a placeholder naming its member.</summary>
    public static class SyntaxNamesForXyz
    {
        public const string PipVector = nameof(PipVector);
        public const string SurfaceNormal = nameof(SurfaceNormal);
    }
}
