/*
 * Two section families, Standard being the default zero value.
 */
namespace Hi.Milling.Cutters
{
	public enum FluteSectionFamily
	{
		Standard,
		HighStrength
	}
}
