/*
 * Four input kinds; Auto comes first and is therefore the default value 0.
 */
namespace Hi.MachiningProcs
{
	public enum NcKind
	{
		Auto,
		BrandNc,
		Cl,
		Csv
	}
}
