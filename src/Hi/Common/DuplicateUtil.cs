namespace Hi.Common;

/// <summary>
/// Extensions of <see cref="IDuplicate"/>.
/// </summary>
public static class DuplicateUtil
{
    /// <summary>A copy of <paramref name="src"/> when it is <see cref="IDuplicate"/>; otherwise default.</summary>
    public static T TryDuplicate<T>(this T src, params object[] res)
        => src is IDuplicate d ? (T)d.Duplicate(res) : default;
}
