namespace Hi.Common;

/// <summary>
/// An object that holds caches that can be dropped.
/// </summary>
public interface IClearCache
{
    void ClearCache();
}
