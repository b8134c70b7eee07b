/*
 * Six keys numbered 0 through 5, in the order Ksr, Kst, Ksa, Kpr, Kpt, Kpa.
 */
namespace Hi.MillingForces.ProfileMillingParas
{
	public enum RtaMillingParaKey
	{
		Ksr,
		Kst,
		Ksa,
		Kpr,
		Kpt,
		Kpa
	}
}
