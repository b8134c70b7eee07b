namespace Hi.NcParsers.Dependencys.SystemWired
{
    /// <summary>Key names of the call-stack entries that macro calls hand to the called body; each value is a placeholder naming its member.</summary>
    public static class BgCtrl
    {
        /// <summary>Entry of retained common variables (#500-#999) handed to the variable table.</summary>
        public const string XName = nameof(BgCtrl);
        /// <summary>Entry of the local bindings (r1..r33) of a macro call.</summary>
        public const string LocalScopePatch = nameof(LocalScopePatch);
    }
}
