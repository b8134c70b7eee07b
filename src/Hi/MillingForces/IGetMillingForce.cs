/*
 * A single getter that returns a MillingForce.
 */
namespace Hi.MillingForces
{
	public interface IGetMillingForce
	{
		MillingForce GetMillingForce();
	}
}
