using Hi.Geom;

namespace Hi.Cbtr;

/// <summary>A convex tool body on tool coordinates, removed from the stock at a single pose.</summary>
public class InitStickConvex : IDisposable
{
	public InitStickConvex(List<tri3d_t> tris) { Tris = tris; }

	public List<tri3d_t> Tris { get; private set; }

	/// <summary>The provider of the token a remote convex builder needs; null where there is none.</summary>
	public static Func<string> CloudTokenProvider { get; set; }

	public void Dispose() => Tris = null;
}
