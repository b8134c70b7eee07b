namespace Hi.NcParsers.LogicSyntaxs.Heidenhain
{
    /// <summary>Key and token names; each value is a placeholder naming its member.</summary>
    public static class SyntaxXn
    {
        public static class Heidenhain
        {
            public const string Mc = nameof(Mc);
        }
    }
}
