using Hi.Geom;

namespace Hi.Cbtr;

/// <summary>The body a step removes from the stock: the swept triangles, or a convex tool body placed by <see cref="ConvexTransformation"/>.</summary>
public class GeomBoolCache
{
	public GeomBoolCache(GeomBoolCacheEnum kind) { Kind = kind; }

	public GeomBoolCacheEnum Kind { get; }
	/// <summary>The triangles of the body on workpiece-geometry coordinates; null for nothing to remove.</summary>
	public List<tri3d_t> CachedTris { get; set; }
	public double PreferredCubeWidth { get; set; }
	public InitStickConvex InitStickConvex { get; set; }
	public mat4d_t ConvexTransformation { get; set; } = mat4d_t.Idt;

	/// <summary>The triangles to remove, on workpiece-geometry coordinates.</summary>
	public List<tri3d_t> GetTris() => Kind == GeomBoolCacheEnum.MachiningTool
		? InitStickConvex?.Tris.Select(t => new tri3d_t(t, ConvexTransformation)).ToList()
		: CachedTris;
}
