namespace Hi.NcParsers.InspectionSyntaxs
{
    /// <summary>Key and token names; each value is a placeholder naming its member.</summary>
    public static class SyntaxKey
    {
        public const string Xyz = nameof(Xyz);
    }
}
