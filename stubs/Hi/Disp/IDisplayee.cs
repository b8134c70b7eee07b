// Stand-in for the renderer: something that can be drawn.
namespace Hi.Disp;

public interface IDisplayee
{
	void Display(Bind bind);
}
