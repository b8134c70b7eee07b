/*
 * Keeps its own copy of a mesh and hands out copies and bounds; once disposed, Size gives -1,
 * GenStl null, and bounds stay unchanged.
 */
namespace Hi.Geom.Topo;

/// <summary>
/// 表示と選択に使う三角形メッシュの位相
/// </summary>
public class NativeTopoStl3d : IExpandToBox3d, IDisposable
{
	Stl stl;

	public NativeTopoStl3d(Stl stl) { this.stl = new Stl(stl); }

	/// <summary>三角形の数 (破棄後は -1)</summary>
	public int Size => stl?.Tris.Count ?? -1;
	public Stl GenStl() => stl == null ? null : new Stl(stl);
	public void ExpandToBox3d(ref box3d_t dst) => stl?.ExpandToBox3d(ref dst);
	public void Dispose() => stl = null;
}
