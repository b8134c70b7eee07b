// Stand-in for the renderer: draws a displayee in a given colour.
using Hi.Geom;

namespace Hi.Disp.Treat;

public class RgbWrapper : IDisplayee, IExpandToBox3d
{
	readonly IDisplayee displayee;
	readonly vec3d_t rgb;

	public RgbWrapper(IDisplayee displayee, vec3d_t rgb)
	{
		this.displayee = displayee;
		this.rgb = rgb;
	}

	public void Display(Bind bind)
	{
		bind.PushColorByRgb(rgb);
		displayee?.Display(bind);
		bind.PopColor();
	}
	public void ExpandToBox3d(ref box3d_t dst) => (displayee as IExpandToBox3d)?.ExpandToBox3d(ref dst);
}
