/*
 * Byte-sized zone codes, from None at 0 through Cylinder at 3.
 */
namespace Hi.Milling.Cutters
{
	public enum CutterBeamZone : byte
	{
		None,
		Flute,
		Taper,
		Cylinder
	}
}
