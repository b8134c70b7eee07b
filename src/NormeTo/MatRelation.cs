/*
 * Three relation kinds: Identity is 0, Linear is 1 and NonLinear is 2.
 */
namespace NormeTo
{
	public enum MatRelation
	{
		Identity,
		Linear,
		NonLinear
	}
}
