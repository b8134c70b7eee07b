/*
 * ToolTip takes the implicit value 1, between the explicit None 0, HolderAnc 2 and SpindleMountAnc
 * 4.
 */
namespace Hi.Milling.MillingTools
{
	public enum MillingToolAnchorReference
	{
		None = 0,
		ToolTip,
		HolderAnc = 2,
		SpindleMountAnc = 4
	}
}
