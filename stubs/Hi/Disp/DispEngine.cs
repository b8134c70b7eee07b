// Stand-in for the renderer: the display engine; there is no screen, no frame and no cursor movement.
namespace Hi.Disp;

public class DispEngine
{
	public static bool IsSnapshotFrame => false;
	public static ulong ShareGroupGeneration => 0;
	public static void NotifySceneChanged() { }

	public int CursorX { get; set; }
	public int CursorY { get; set; }
}
