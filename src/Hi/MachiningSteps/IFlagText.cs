/*
 * Exposes read-only flag text, tagged with Present metadata and no physical unit.
 */
using Hi.Geom;
using Hi.Geom.UnitUtils;

namespace Hi.MachiningSteps
{
	public interface IFlagText
	{
		[Present("NC Flag", "NC Flag", PhysicsUnit.None, "G")]
		string FlagsText { get; }
	}
}
