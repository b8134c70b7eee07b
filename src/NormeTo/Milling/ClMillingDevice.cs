using TalvoVan.Topo;

namespace NormeTo.Milling;

/// <summary>
/// A machining chain driven by cutter locations through its key branch.
/// Only the part that the machine checks read (<see cref="TalvoVan.MachiningChainUtil"/>) stands here.
/// </summary>
public partial class ClMillingDevice
{
	/// <summary>
	/// The branch whose transformer the cutter location sets.
	/// </summary>
	public Branch KeyBranch { get; protected set; }
}
