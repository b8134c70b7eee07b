/*
 * A parameterless Try-style lookup of an RGB colour and its priority.
 */
using Hi.Geom;

namespace Hi.Coloring
{
	public interface IGetRgbWithPriority
	{
		bool TryGetRgbWithPriority(out vec3d_t rgb, out double priority);
	}
}
