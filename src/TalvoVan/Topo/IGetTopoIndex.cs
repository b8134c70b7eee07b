namespace TalvoVan.Topo
{
	/// <summary>
	/// Marks an object that is indexed in the topology (through an <see cref="Asmb"/> or an <see cref="Anchor"/>).
	/// </summary>
	public interface IGetTopoIndex
	{
	}
}
