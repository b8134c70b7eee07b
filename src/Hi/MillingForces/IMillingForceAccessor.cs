/*
 * Adds a settable MillingForce property on top of the getter method.
 */
namespace Hi.MillingForces
{
	public interface IMillingForceAccessor : IGetMillingForce
	{
		MillingForce MillingForce { get; set; }
	}
}
