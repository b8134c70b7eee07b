// Stand-in for the renderer: anchor frame drawing; nothing is drawn.
using Hi.Geom;
using TalvoVan.Topo;

namespace Hi.Disp;

public static class DispUtil
{
	public static void Display(Anchor anchor, Bind bind, mat4d_t mat) { }
}
