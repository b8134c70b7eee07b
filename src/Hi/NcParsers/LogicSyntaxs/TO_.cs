namespace Hi.NcParsers.LogicSyntaxs
{
    /// <summary>Key and token names; each value is a placeholder naming its member.</summary>
    public static class TO_
    {
        public const string Dd_ = nameof(Dd_);
    }
}
