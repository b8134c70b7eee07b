/*
 * A read-write ITransformer property on the implementing object.
 */
namespace TalvoVan.Topo
{
	public interface ITransformerProperty
	{
		ITransformer Transformer { get; set; }
	}
}
