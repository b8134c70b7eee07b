namespace Hi.NcParsers.LogicSyntaxs
{
    /// <summary>Key and token names; each value is a placeholder naming its member.</summary>
    public static class NamespaceUri
    {
        public static string AdoptTypeNamespaceUri(object a0) => nameof(AdoptTypeNamespaceUri);
    }
}
