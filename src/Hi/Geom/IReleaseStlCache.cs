namespace Hi.Geom;

/// <summary>
/// <see cref="Stl"/> のキャッシュを解放できるもの
/// </summary>
public interface IReleaseStlCache
{
	/// <returns>解放を行った場合 true</returns>
	bool ReleaseStlCache();
}
