/*
 * A single method that returns a MachiningEquipment.
 */
namespace NormeTo.MachiningEquipmentUtils
{
	public interface IGetMachiningEquipment
	{
		MachiningEquipment GetMachiningEquipment();
	}
}
