/*
 * None is 0, followed by nine named reasons numbered 1 through 9.
 */
namespace Hi.Milling.Cutters
{
	public enum ShankThermalNoListReason
	{
		None,
		NoFluteProfileOrInnerBeam,
		FluteHeight,
		UpperBeamNotAboveFlute,
		Density,
		CoreVolume,
		MassNotPositive,
		MassNotAboveUpperBeam,
		FluteEnvelopeVolume,
		InvalidNodes
	}
}
