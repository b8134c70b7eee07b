namespace Hi.NcParsers.ParsingSyntaxs.Heidenhain
{
    /// <summary>Key and token names; each value is a placeholder naming its member.</summary>
    public static class MessageNames
    {
        public const string CyclePcBBase = nameof(CyclePcBBase);
        public const string FunctionBase = nameof(FunctionBase);
    }
}
