/*
 * A topo-indexed getter that returns an Asmb.
 */
namespace TalvoVan.Topo
{
	public interface IGetAsmb : IGetTopoIndex
	{
		Asmb GetAsmb();
	}
}
