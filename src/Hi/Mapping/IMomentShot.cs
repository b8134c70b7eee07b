/*
 * Like the force shot, except that its Moment_Nm vector is nullable.
 */
using Hi.Geom;
using Hi.Physics;

namespace Hi.Mapping
{
	public interface IMomentShot : ITimeShot, ITimecoded
	{
		vec3d_t? Moment_Nm { get; set; }
	}
}
