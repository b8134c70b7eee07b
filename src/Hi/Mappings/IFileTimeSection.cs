namespace Hi.Mappings
{
    /// <summary>A time section of a time-series file.</summary>
    public interface IFileTimeSection
    {
        /// <summary>The file, relative to the base directory.</summary>
        string File { get; }
    }
}
