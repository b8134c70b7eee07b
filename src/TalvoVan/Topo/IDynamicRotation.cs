namespace TalvoVan.Topo
{
	/// <summary>
	/// A rotary axis: its <see cref="IDynamicRegular.Step"/> is the angle in radian.
	/// </summary>
	public interface IDynamicRotation : IDynamicRegular
	{
	}
}
