/*
 * Extends IMachiningTool with its full height, the bounding box's Z extent.
 */
using Hi.Geom;
using NormeTo;

namespace Hi.Milling.MillingTools
{
	public static class MillingToolUtil
	{
		public static double GetFullH(this IMachiningTool millingTool) => GeomUtil.GetBox3d(millingTool).Dim.Z;
	}
}
