// Stand-in for the renderer: screen overlays (dimension bar); nothing is drawn.
namespace Hi.Disp;

public class Flag
{
	public static Flag DimensionBar { get; } = new();

	public void Display(Bind bind, string text) { }
}
