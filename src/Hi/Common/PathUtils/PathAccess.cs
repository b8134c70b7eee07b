namespace Hi.Common.PathUtils
{
    /// <summary>What a path is resolved for.</summary>
    public enum PathAccess
    {
        Read,
        Write,
        /// <summary>Reading a value map of NC steps (CSV).</summary>
        ValueNcMap,
    }
}
