namespace TalvoVan.Topo
{
	/// <summary>
	/// A transformer whose matrix follows the machine motion.
	/// </summary>
	public interface IDynamicTransformer : ITransformer
	{
	}
}
