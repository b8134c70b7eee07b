/*
 * A path with dvec3d_t begin and end points that can be sampled at a ratio through At.
 */
using Hi.Geom;

namespace Hi.CutterLocations.ClPath
{
	public interface IClPath
	{
		dvec3d_t GetBegin();

		dvec3d_t GetEnd();

		dvec3d_t At(double ratio);
	}
}
