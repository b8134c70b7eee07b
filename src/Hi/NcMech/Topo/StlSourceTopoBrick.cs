using Hi.Collision;
using Hi.Disp;
using Hi.Geom;
using Hi.NcMech.Solids;
using TalvoVan.Topo;

namespace Hi.NcMech.Topo
{
    /// <summary>
    /// A brick whose solid takes its geometry from an STL source; the solid is placed by the anchor given.
    /// </summary>
    public class StlSourceTopoBrick : ITopoBrick, IAnchoredCollidableLeaf, IDisposable
    {
        private readonly Anchor anchor;
        private Solid solid = new();

        public StlSourceTopoBrick(Anchor anchor) { this.anchor = anchor; }

        public Anchor GetAnchor() => anchor;
        public Solid GetSolid() => solid;
        /// <summary>Replaces the solid, e.g. by one meshed at another resolution.</summary>
        public void SetSolid(Solid value) => solid = value;
        public string CollidableName => anchor?.Name;
        public IAnchoredCollidableNode GetAnchoredCollidableNode() => this;
        public Anchor GetCollidableAnchor() => anchor;
        public ICollidee GetCollidee() => solid.GetCollidee();
        public void Display(Bind bind) => solid.Display(bind);
        public void ExpandToBox3d(ref box3d_t dst) => solid.ExpandToBox3d(ref dst);
        public void Dispose() => solid.Dispose();
    }
}
