namespace Hi.Common;

/// <summary>
/// An object stored at a URI.
/// </summary>
public interface IUriGetter
{
    string Uri { get; }
}
