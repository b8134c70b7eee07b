using Hi.Disp;

namespace TalvoVan.Topo
{
	/// <summary>
	/// Something drawn in the frame of an anchor.
	/// </summary>
	public interface IAnchoredDisplayee : IGetAnchor, IDisplayee
	{
	}
}
