using Hi.Collision;
using Hi.Disp;
using Hi.Geom;
using Hi.NcMech.Solids;
using TalvoVan.Topo;

namespace Hi.NcMech.Topo
{
    /// <summary>
    /// A part of a mechanism: a solid hung on an anchor.
    /// </summary>
    public interface ITopoBrick : IGetAnchor, IGetSolid, IDisplayee, IExpandToBox3d, IAnchoredCollidableBased
    {
    }
}
