// Stand-in for the renderer: a pixel pin marker; it keeps its pattern and draws nothing.
using Hi.Geom;

namespace Hi.Disp;

public class PinDrawing
{
	public PinDrawing(string pattern) { Pattern = pattern; }

	public string Pattern { get; }
	public bool IsAlwaysOnTop { get; set; }

	public void Display(Bind bind, vec3d_t position) { }
}
