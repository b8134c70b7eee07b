namespace Hi.Geom;

/// <summary>
/// 箱を拡張できるもの
/// </summary>
public interface IExpandToBox3d
{
	/// <summary>dst を自身を含むまで広げる。</summary>
	void ExpandToBox3d(ref box3d_t dst);
}
