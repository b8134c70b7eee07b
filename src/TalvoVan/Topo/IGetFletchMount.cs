/*
 * A single method that returns the fletch mount Anchor.
 */
namespace TalvoVan.Topo
{
	public interface IGetFletchMount
	{
		Anchor GetFletchMount();
	}
}
