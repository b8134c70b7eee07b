// Stand-in for the renderer: direct OpenGL calls; they do nothing.
namespace Hi.Disp;

public static class GL
{
	public static void glPointSize(float size) { }
}
