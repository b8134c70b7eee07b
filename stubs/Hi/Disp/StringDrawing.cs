// Stand-in for the renderer: text labels; nothing is drawn.
using Hi.Geom;

namespace Hi.Disp;

public static class StringDrawing
{
	public static void Display(Bind bind, string text, vec3d_t offset, bool isAlwaysOnTop) { }
}
