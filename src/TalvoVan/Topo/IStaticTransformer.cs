namespace TalvoVan.Topo
{
	/// <summary>
	/// A transformer whose matrix does not follow a machine step.
	/// </summary>
	public interface IStaticTransformer : ITransformer
	{
	}
}
