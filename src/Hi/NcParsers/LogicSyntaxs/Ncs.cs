namespace Hi.NcParsers.LogicSyntaxs
{
    /// <summary>Key and token names; each value is a placeholder naming its member.</summary>
    public static class Ncs
    {
        public static class StatusValue
        {
            public const string Target = nameof(Target);
        }
    }
}
