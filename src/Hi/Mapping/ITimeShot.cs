/*
 * A timecoded sample that can be combined with another shot or scaled by a factor.
 */
using Hi.Physics;

namespace Hi.Mapping
{
	public interface ITimeShot : ITimecoded
	{
		ITimeShot GetAdd(ITimeShot shot);

		ITimeShot GetScaled(double scale);
	}
}
