/*
 * Two path modes; Shortest is 0 and is therefore the default.
 */
namespace Hi.NcParsers.Dependencys
{
	public enum RotaryAbsoluteWordPath
	{
		Shortest,
		DisplayedDifference
	}
}
