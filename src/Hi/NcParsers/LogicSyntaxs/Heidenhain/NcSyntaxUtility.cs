namespace Hi.NcParsers.LogicSyntaxs.Heidenhain
{
    /// <summary>Key and token names; each value is a placeholder naming its member.</summary>
    public static class NcSyntaxUtility
    {
        public const string JsonKay_int_SyntaxName = nameof(JsonKay_int_SyntaxName);
    }
}
