/*
 * An IOException thrown by PathPolicy.Resolve whose message and properties carry the access, the
 * combined path and the refusal reason.
 */
namespace Hi.Common.PathUtils
{
    /// <summary>Thrown when <see cref="PathPolicy"/> refuses a path.</summary>
    public class PathRefusedException(string path, PathAccess access, PathRefusal refusal)
        : IOException($"{access} of \"{path}\" refused: {refusal}.")
    {
        public string Path { get; } = path;
        public PathAccess Access { get; } = access;
        public PathRefusal Refusal { get; } = refusal;
    }
}
