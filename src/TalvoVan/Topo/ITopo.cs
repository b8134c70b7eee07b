namespace TalvoVan.Topo
{
	/// <summary>
	/// A topology: an <see cref="Asmb"/>, its reference anchor and what is displayed on its anchors.
	/// </summary>
	public interface ITopo : IGetAsmb, IGetAnchor, IGetAnchoredDisplayeeList
	{
	}
}
