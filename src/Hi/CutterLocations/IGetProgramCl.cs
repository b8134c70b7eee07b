/*
 * Returns a nullable dvec3d_t, so a null result carries no point.
 */
using Hi.Geom;

namespace Hi.CutterLocations
{
	public interface IGetProgramCl
	{
		dvec3d_t? GetProgramCl();
	}
}
