/*
 * Returns a List of IAnchoredDisplayee entries.
 */
using System.Collections.Generic;

namespace TalvoVan.Topo
{
	public interface IGetAnchoredDisplayeeList
	{
		List<IAnchoredDisplayee> GetAnchoredDisplayeeList();
	}
}
