/*
 * A single method that returns an ITransformer.
 */
namespace TalvoVan.Topo
{
	public interface IGetInverseTransformer
	{
		ITransformer GetInverseTransformer();
	}
}
