using Hi.Common.FileLines;
using Hi.Common.Messages;

namespace Hi.Common.PathUtils
{
    /// <summary>
    /// Resolves file paths against a base directory and refuses the paths that cannot be used.
    /// </summary>
    public class PathPolicy
    {
        /// <summary>The policy in use.</summary>
        public static PathPolicy Current { get; set; } = new PathPolicy();

        /// <summary>Absolute path of <paramref name="path"/> under <paramref name="baseDirectory"/>, or false with the refusal.</summary>
        public virtual bool TryResolve(string baseDirectory, string path, PathAccess access, out string resolved, out PathRefusal refusal)
        {
            resolved = null;
            refusal = PathRefusal.None;
            if (string.IsNullOrEmpty(path))
                refusal = PathRefusal.EmptyPath;
            else if (path.IndexOfAny(System.IO.Path.GetInvalidPathChars()) >= 0)
                refusal = PathRefusal.InvalidPath;
            else if (!System.IO.Path.IsPathRooted(path) && string.IsNullOrEmpty(baseDirectory))
                refusal = PathRefusal.NoBaseDirectory;
            else
            {
                try { resolved = System.IO.Path.GetFullPath(PathUtil.Combine(baseDirectory, path)); }
                catch (Exception e) when (e is ArgumentException or NotSupportedException or PathTooLongException)
                {
                    refusal = PathRefusal.InvalidPath;
                }
                if (resolved != null && access == PathAccess.Write && Directory.Exists(resolved))
                    refusal = PathRefusal.DirectoryAsFile;
            }
            if (refusal != PathRefusal.None)
                resolved = null;
            return refusal == PathRefusal.None;
        }

        /// <summary><see cref="TryResolve(string, string, PathAccess, out string, out PathRefusal)"/> that reports the refusal to <paramref name="progress"/>.</summary>
        public bool TryResolve(string baseDirectory, string path, PathAccess access, IProgress<IMessage> progress, out string resolved)
        {
            if (TryResolve(baseDirectory, path, access, out resolved, out var refusal))
                return true;
            PathRefusalUtil.ReportPathRefusal(progress, refusal, PathUtil.Combine(baseDirectory, path));
            return false;
        }

        /// <summary>Absolute path of <paramref name="path"/>; throws <see cref="PathRefusedException"/> on refusal.</summary>
        public string Resolve(string baseDirectory, string path, PathAccess access = PathAccess.Read)
            => TryResolve(baseDirectory, path, access, out var resolved, out var refusal)
                ? resolved
                : throw new PathRefusedException(PathUtil.Combine(baseDirectory, path), access, refusal);

        /// <summary>Lines of the file at <paramref name="path"/> after confirming it under the policy, in its round-trip encoding.</summary>
        public IEnumerable<string> ReadLinesConfirmed(string path)
        {
            var resolved = Resolve(null, path, PathAccess.Read);
            return File.ReadLines(resolved, FileUtil.DetectRoundTripEncoding(resolved));
        }
    }
}
