/*
 * Five component kinds, from Workpiece at 0 through CutterFlute at 4.
 */
namespace NormeTo.MachiningEquipmentUtils
{
	public enum CollidableComponentEnum
	{
		Workpiece,
		Fixture,
		ToolHolder,
		CutterShank,
		CutterFlute
	}
}
