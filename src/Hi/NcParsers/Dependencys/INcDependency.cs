namespace Hi.NcParsers.Dependencys
{
	/// <summary>
	/// Marks a dependency (configuration or service) that the NC parsing pipeline reads from its dependency list.
	/// </summary>
	public interface INcDependency
	{
	}
}
