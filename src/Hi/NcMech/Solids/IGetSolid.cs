/*
 * A single method that returns a Solid.
 */
namespace Hi.NcMech.Solids
{
	public interface IGetSolid
	{
		Solid GetSolid();
	}
}
