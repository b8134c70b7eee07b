namespace Hi.NcParsers.Dependencys
{
    /// <summary>Element name under which a proxy may also be registered; a placeholder naming itself.</summary>
    public static class NcDependencyProxyToNcDependencyAdapter
    {
        public static string XName => nameof(NcDependencyProxyToNcDependencyAdapter);
    }
}
