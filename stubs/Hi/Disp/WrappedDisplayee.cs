// Stand-in for the renderer: a displayee drawn through a wrapping action.
using Hi.Geom;

namespace Hi.Disp;

public class WrappedDisplayee : IDisplayee, IExpandToBox3d
{
	readonly IDisplayee source;
	readonly Action<IDisplayee, Bind> display;
	readonly FuncDisplayee.ExpandFunc? expand;

	public WrappedDisplayee(IDisplayee source, Action<IDisplayee, Bind> display, FuncDisplayee.ExpandFunc? expand)
	{
		this.source = source;
		this.display = display;
		this.expand = expand;
	}

	public void Display(Bind bind) => display(source, bind);
	public void ExpandToBox3d(ref box3d_t dst)
	{
		if (expand != null) expand(ref dst);
		else (source as IExpandToBox3d)?.ExpandToBox3d(ref dst);
	}
}
