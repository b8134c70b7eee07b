namespace Hi.Common.PathUtils
{
    /// <summary>Why <see cref="PathPolicy"/> refuses a path.</summary>
    public enum PathRefusal
    {
        None,
        /// <summary>The path is null or empty.</summary>
        EmptyPath,
        /// <summary>The path holds invalid characters or cannot be made absolute.</summary>
        InvalidPath,
        /// <summary>A relative path without a base directory.</summary>
        NoBaseDirectory,
        /// <summary>Writing to an existing directory.</summary>
        DirectoryAsFile,
    }
}
