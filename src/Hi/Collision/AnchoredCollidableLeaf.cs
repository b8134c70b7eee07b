/*
 * Holds a name, an anchor and a collidable shape together as one leaf, and answers the leaf, node
 * and collidee queries from those stored values. The leaf anchor and the root anchor both come
 * from the same Anchor field, so a leaf acts as its own root. The parameterless constructor leaves
 * all three fields null until the properties are set.
 */
using TalvoVan.Topo;

namespace Hi.Collision
{
    public class AnchoredCollidableLeaf : IAnchoredCollidableLeaf
    {
        #region Anchor

        /// <summary>
        /// EdNodeから辿ってきたアンカー
        /// </summary>
        public Anchor Anchor
        {
            get => this.anchor;
            set => this.anchor = value;
        }
        private Anchor anchor;


        #endregion Anchor

        #region 衝突形状

        public ICollidable Collidable
        {
            get => this.collidable;
            set => this.collidable = value;
        }
        private ICollidable collidable;

        #endregion 衝突形状

        #region CollidableName

        public string CollidableName { get => this.collidableName; set => this.collidableName = value; }
        private string collidableName;

        #endregion CollidableName

        public AnchoredCollidableLeaf(string collidableName, Anchor anchor, ICollidable collidable)
        {
            this.CollidableName = collidableName;
            this.Anchor = anchor;
            this.Collidable = collidable;
        }

        public AnchoredCollidableLeaf()
        {
        }
        #region IAnchoredCollidableLeaf

        /// <summary>
        /// Returns itself, because the leaf also serves as its own node.
        /// </summary>
        public IAnchoredCollidableNode GetAnchoredCollidableNode()
        {
            return this;
        }

        public ICollidable GetCollidable()
        {
            return Collidable;
        }

        public Anchor GetCollidableAnchor()
        {
            return Anchor;
        }

        #endregion IAnchoredCollidableLeaf

        #region IAnchoredCollidableNode

        public Anchor GetRootAnchor()
        {
            return Anchor;
        }


        #endregion IAnchoredCollidableNode

        #region IGetCollidee


        /// <summary>
        /// Returns null when no collidable is set instead of throwing; otherwise the collidable
        /// supplies the collidee.
        /// </summary>
        public ICollidee GetCollidee()
        {
            return Collidable?.GetCollidee();
        }


        #endregion IGetCollidee
    }
}
