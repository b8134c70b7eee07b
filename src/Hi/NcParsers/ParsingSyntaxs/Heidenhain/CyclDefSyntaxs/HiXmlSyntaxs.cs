namespace Hi.NcParsers.ParsingSyntaxs.Heidenhain.CyclDefSyntaxs
{
    /// <summary>Key and token names; each value is a placeholder naming its member.</summary>
    public static class HiXmlSyntaxs
    {
        public const string XNameItem = nameof(XNameItem);
        public const string XNameTagList = nameof(XNameTagList);
    }
}
