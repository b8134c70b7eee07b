namespace Hi.NcParsers.LogicSyntaxs
{
    /// <summary>Key and token names; each value refers to the section whose axis words are resolved like the block's own (the G28 words).</summary>
    public static class NcKeyKeywords
    {
        public static string IncrementalResolve => Hi.NcParsers.Keywords.Generic.IsoKeywords.G28;
    }
}
