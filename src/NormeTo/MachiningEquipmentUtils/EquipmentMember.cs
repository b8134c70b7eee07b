/*
 * Fourteen members with implicit values 0 to 13; inserting one in the middle of the list shifts
 * every later value.
 */
namespace NormeTo.MachiningEquipmentUtils
{
	public enum EquipmentMember
	{
		MachiningChain,
		Fixture,
		Workpiece,
		TableToComp,
		AmbientTemperature,
		SpindleCapability,
		CoolantHeatCondition,
		MachiningChainFile,
		SpindleCapabilityFile,
		ToolMount,
		Tool,
		ToolCollidable,
		WorkpieceMount,
		WorkpieceCollidable
	}
}
