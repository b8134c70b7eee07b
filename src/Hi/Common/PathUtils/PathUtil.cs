namespace Hi.Common.PathUtils
{
    public static class PathUtil
    {
        /// <summary><see cref="Path.Combine(string, string)"/> that takes null for an absent part.</summary>
        public static string Combine(string directory, string path)
        {
            if (string.IsNullOrEmpty(directory)) return path;
            if (string.IsNullOrEmpty(path)) return directory;
            return Path.Combine(directory, path);
        }

        public static string NormalizeToForwardSlash(string path) => path?.Replace('\\', '/');

        /// <summary>Directory of the file <paramref name="relFile"/> under <paramref name="baseDirectory"/>; the base directory itself without a file.</summary>
        public static string GetFileDirectory(string baseDirectory, string relFile)
            => string.IsNullOrEmpty(relFile) ? baseDirectory : Path.GetDirectoryName(Combine(baseDirectory, relFile));

        /// <summary>Directory of the resources of the file: the sub-directory <paramref name="subDirectory"/> beside it.</summary>
        public static string GetResourceDirectory(string baseDirectory, string relFile, string subDirectory = null)
            => Combine(GetFileDirectory(baseDirectory, relFile), subDirectory);

        /// <summary><see cref="GetResourceDirectory"/> where it exists; else the directory of the file.</summary>
        public static string ResolveSubDirectory(string baseDirectory, string relFile, string subDirectory)
        {
            var dir = GetResourceDirectory(baseDirectory, relFile, subDirectory);
            return dir != null && Directory.Exists(dir) ? dir : GetFileDirectory(baseDirectory, relFile);
        }

        /// <summary>
        /// <paramref name="template"/> with <paramref name="nameKey"/> replaced by the file name of <paramref name="srcPath"/>
        /// without extension, and <paramref name="extensionKey"/> by its extension.
        /// </summary>
        public static string GetPathByTemplate(string template, string srcPath, string nameKey, string extensionKey)
            => template
                .Replace(nameKey, Path.GetFileNameWithoutExtension(srcPath))
                .Replace(extensionKey, Path.GetExtension(srcPath));
    }
}
