/*
 * A delegate that derives an RGB vec3d_t from any source object.
 */
using Hi.Geom;

namespace Hi.CutterLocations.ClStrips
{
	public delegate vec3d_t RgbFunc(object src);
}
