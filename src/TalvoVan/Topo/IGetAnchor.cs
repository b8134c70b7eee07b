/*
 * A topo-indexed getter that returns an Anchor.
 */
using Hi.Common;

namespace TalvoVan.Topo
{
	public interface IGetAnchor : IGetTopoIndex
	{
		Anchor GetAnchor();
	}
}
