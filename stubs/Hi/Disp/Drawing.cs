// Stand-in for the renderer: a vertex buffer; it keeps what it is given and shows nothing.
namespace Hi.Disp;

public class Drawing : IDisplayee, IDisposable
{
	/// <param name="mode">primitive kind (0 points, 1 lines, 2 line loop, 4 triangles)</param>
	public Drawing(double[] data, Stamp stamp, int mode, bool shared = false)
	{
		Data = data;
		Stamp = stamp;
		Mode = mode;
	}

	public double[] Data { get; }
	public Stamp Stamp { get; }
	public int Mode { get; }
	/// <summary>True once disposed.</summary>
	public bool IsStale { get; private set; }

	public void Display(Bind bind) { }
	public static void Display(Bind bind, double[] data, Stamp stamp, int mode) { }
	public void Dispose() => IsStale = true;
}
