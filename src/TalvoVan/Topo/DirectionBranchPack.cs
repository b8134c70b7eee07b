/*
 * Pairs a possibly null Branch with an isForward flag, and ToString prints both.
 */
namespace TalvoVan.Topo;

public class DirectionBranchPack
{
    public bool isForward;

    public Branch? brn;

    public DirectionBranchPack(bool isForward, Branch? brn)
    {
        this.isForward = isForward;
        this.brn       = brn;
    }

    public override string ToString() => $"brn:{brn}, isForward:{isForward}";
}
