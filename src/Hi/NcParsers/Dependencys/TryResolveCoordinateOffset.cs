/*
 * A Try-pattern delegate that maps a coordinate id to a vec3d_t offset.
 */
using Hi.Geom;

namespace Hi.NcParsers.Dependencys
{
	public delegate bool TryResolveCoordinateOffset(string coordId, out vec3d_t offset);
}
