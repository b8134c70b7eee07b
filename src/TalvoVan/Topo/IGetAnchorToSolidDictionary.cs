/*
 * Lets an object hand out a dictionary that maps each anchor to a solid.
 */
using System.Collections.Generic;
using Hi.NcMech.Solids;

namespace TalvoVan.Topo
{
	public interface IGetAnchorToSolidDictionary
	{
		Dictionary<Anchor, Solid> GetAnchorToSolidDictionary();
	}
}
