namespace Hi.NcParsers.Semantics
{
    /// <summary>Key and token names; each value is a placeholder naming its member.</summary>
    public static class CommonStrings
    {
        public static string Get(object a0) => nameof(Get);
    }
}
