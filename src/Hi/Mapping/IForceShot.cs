/*
 * A time shot that carries a settable Force_N vector.
 */
using Hi.Geom;
using Hi.Physics;

namespace Hi.Mapping
{
	public interface IForceShot : ITimeShot, ITimecoded
	{
		vec3d_t Force_N { get; set; }
	}
}
