// Stand-in for the renderer: the model matrix stack of a Bind (it really pushes, multiplies and pops).
using Hi.Geom;

namespace Hi.Disp;

public class MatStack
{
	readonly Stack<mat4d_t> stack = new();

	public mat4d_t Current { get; private set; } = mat4d_t.Idt;

	public void Push() => stack.Push(Current);
	public void PushMul(mat4d_t mat) { Push(); Mul(mat); }
	/// <summary>Applies <paramref name="mat"/> before the current transform (row vectors: v * mat * Current).</summary>
	public void Mul(mat4d_t mat) => Current = mat * Current;
	public void Scale(double scale) => Mul(new mat4d_t(scale));
	public void Pop() => Current = stack.Pop();
}
