// Stand-in for the renderer: triangle buffers (faces as triangles, edges as lines); nothing is shown.
using Hi.Geom;

namespace Hi.Disp;

public static class Tri3dDispUtil
{
	public static Drawing GetFaceDrawing(IEnumerable<tri3d_t> tris)
		=> new(tris.SelectMany(t => Xyz(t.p0, t.p1, t.p2)).ToArray(), Stamp.V, 4);

	public static Drawing ToLineDrawing(IEnumerable<tri3d_t> tris)
		=> new(tris.SelectMany(t => Xyz(t.p0, t.p1, t.p1, t.p2, t.p2, t.p0)).ToArray(), Stamp.V, 1);

	static IEnumerable<double> Xyz(params vec3d_t[] ps) => ps.SelectMany(p => new[] { p.x, p.y, p.z });
}
