/*
 * Five source options, None being the zero default.
 */
namespace Hi.Milling.Cutters
{
	public enum InnerBeamAreaSource
	{
		None,
		InnerBeam,
		Set,
		Automatic,
		Mass
	}
}
