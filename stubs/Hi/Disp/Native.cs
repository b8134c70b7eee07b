// Stand-in for the renderer: the native UI event records passed to pickables.
namespace Hi.Disp;

public static class Native
{
	public enum ui_event_type { }
	public struct mouse_button_event_t { public int mouse_button; }
	public struct mouse_move_event_t { public int cursor_x, cursor_y; }
	public struct mouse_wheel_event_t { }
	public struct key_event_t { }
}
