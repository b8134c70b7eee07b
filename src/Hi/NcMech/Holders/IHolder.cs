/*
 * Defines a tool holder as an anchored, collidable, duplicable, named node with a solid and
 * geometry, spindle and cutter anchors. ThemeColor is the shared colour both holder displays push.
 */
using Hi.Collision;
using Hi.Common;
using Hi.Disp;
using Hi.Geom;
using TalvoVan.Topo;
using Hi.NcMech.Solids;

namespace Hi.NcMech.Holders
{
    /// <summary>
    /// 切削具のホルダー。
    /// </summary>
    public interface IHolder
        : ITopo
        , IAbstractNote
        , IAnchoredCollidableBased
        , IAnchoredCollidableLeaf
        , IDuplicate
        , INameNote
        , IGetSolid
    {
        private static readonly vec3d_t ThemeColorValue =
            new vec3d_t(0.235, 0.375, 0.51);

        /// <summary>
        /// ホルダーのテーマ色。
        /// </summary>
        public static vec3d_t ThemeColor => ThemeColorValue;

        Anchor GetTailMount();

        Anchor SpindleMount { get; }

        Anchor CutterMount { get; }

        Anchor GeomAnchor { get; }
    }
}
