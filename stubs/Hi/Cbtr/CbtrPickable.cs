// Stand-in for the renderer: the picking base; it gives each pickable an id and keeps its colour, no picking happens.
using Hi.Disp;
using Hi.Geom;

namespace Hi.Cbtr;

public class CbtrPickable : IDisposable
{
	static int lastPickingID;

	public CbtrPickable(vec3f_t rgb, double attachmentPriority)
	{
		PickingID = Interlocked.Increment(ref lastPickingID);
		Rgb = new vec3d_t(rgb.x, rgb.y, rgb.z);
		AttachmentPriority = attachmentPriority;
	}

	public int PickingID { get; }
	public vec3d_t Rgb { get; set; }
	public double AttachmentPriority { get; set; }

	/// <summary>There is no colour table, so a colour lives only in the drawing buffers.</summary>
	public bool IsColorTableCovered => false;

	public void Highlight(bool isHighlighted) { }
	public void ShrinkToFitNodeMap() { }

	public virtual void OnMouseDown(Native.mouse_button_event_t e, DispEngine dispEngine) { }
	public virtual void OnMouseUp(Native.mouse_button_event_t e, DispEngine dispEngine) { }
	public virtual void OnMouseEnter(Native.ui_event_type e, DispEngine dispEngine) { }
	public virtual void OnMouseLeave(Native.ui_event_type e, DispEngine dispEngine) { }
	public virtual void OnMouseMove(Native.mouse_move_event_t e, DispEngine dispEngine) { }
	public virtual void OnMouseWheel(Native.mouse_wheel_event_t e, DispEngine dispEngine) { }
	public virtual void OnKeyDown(Native.key_event_t e, DispEngine dispEngine) { }
	public virtual void OnKeyUp(Native.key_event_t e, DispEngine dispEngine) { }

	protected virtual void Dispose(bool disposing) { }
	public void Dispose()
	{
		Dispose(true);
		GC.SuppressFinalize(this);
	}
}
