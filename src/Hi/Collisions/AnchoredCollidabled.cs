/*
 * Pairs a collidable with the anchor that places it. GetAnchor and GetCollidableAnchor both return
 * the same Anchor property, and both properties can still be set after construction.
 */
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;
using Hi.Collision;
using TalvoVan.Topo;

namespace Hi.Collisions
{
    public class AnchoredCollidabled(Anchor anchor, ICollidable collidable) : IAnchoredCollidabled
    { 
        public Anchor Anchor {get; set;} = anchor;
        public ICollidable Collidable {get; set;} = collidable;
        /// <summary>
        /// The parameterless constructor leaves both properties null until they are assigned.
        /// </summary>
        public AnchoredCollidabled():this(default!, default!){}
        public Anchor GetAnchor() => Anchor;
        public ICollidable GetCollidable() => Collidable;
        public Anchor GetCollidableAnchor() => Anchor;
    }
}
