// Stand-in for the renderer: the drawing context; only the model matrix stack is kept, nothing is drawn.
using Hi.Geom;

namespace Hi.Disp;

public class Bind
{
	public MatStack ModelMatStack { get; } = new();
	public mat4d_t ViewMat { get; set; } = mat4d_t.Idt;
	public mat4d_t ScaleProjMat { get; set; } = mat4d_t.Idt;
	public mat4d_t PixelProjMat { get; set; } = mat4d_t.Idt;
	public double Reciprocal_vs_scale { get; set; } = 1;
	public int PickID { get; set; }

	public void PushColorByRgb(double r, double g, double b) { }
	public void PushColorByRgb(vec3d_t rgb) { }
	public void PushColorByRgbOffset(vec3d_t rgb) { }
	public void PushColorByHsl(double h, double s, double l) { }
	public void PushColorByHslOffset(double h, double s, double l) { }
	public void PopColor() { }
	public void PushLineWidth(double width) { }
	public void PopLineWidth() { }
	public void PushPointSize(double? size = null) { }
	public void PopPointSize() { }
	/// <summary>Pushes the model matrix stack; without a screen the matrix stays as it is.</summary>
	public void PushCoveringPixelMode() => ModelMatStack.Push();
	/// <summary>Pushes the model matrix stack; without a screen the matrix stays as it is.</summary>
	public void PushNoRotationPixelMode() => ModelMatStack.Push();
}
