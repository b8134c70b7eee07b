// Stand-in for the renderer: a displayee made of a display action and an optional box expansion.
using Hi.Geom;

namespace Hi.Disp;

public class FuncDisplayee : IDisplayee, IExpandToBox3d
{
	public delegate void ExpandFunc(ref box3d_t dst);

	readonly Action<Bind> display;
	readonly ExpandFunc? expand;

	public FuncDisplayee(Action<Bind> display, ExpandFunc? expand = null)
	{
		this.display = display;
		this.expand = expand;
	}

	public void Display(Bind bind) => display?.Invoke(bind);
	public void ExpandToBox3d(ref box3d_t dst) => expand?.Invoke(ref dst);
}
