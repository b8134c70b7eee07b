/*
 * Holds a radial radius offset result as plain settable values: the compensated position, the
 * transient begin and end points, and the center. Setters store values as given, with no check or
 * conversion. Keeping each transient point's program-coordinate and Mc values consistent is left
 * to whoever fills the claim.
 */
using Hi.Geom;

namespace Hi.NcParsers.Claims.Classics
{
    /// <summary>
    /// 半径オフセットのクレームです。
    /// </summary>
    [Obsolete]
    public class RadialRadiusOffsetClaim : IClaim
    {
        /// <summary>
        /// The compensated position has only a program-coordinate form in this class.
        /// </summary>
        private Vec3d compensatedPosOnProgramCoordinate;
        /// <summary>
        /// 補正された変位後座標値。プログラム座標系上。
        /// </summary>
        public Vec3d CompensatedPosOnProgramCoordinate
        {
            get => compensatedPosOnProgramCoordinate;
            set => compensatedPosOnProgramCoordinate = value;
        }

        private Vec3d transientBeginProgramPos;
        /// <summary>
        /// 経由始点。これを経て補正されます。
        /// </summary>
        public Vec3d TransientBeginProgramPos
        {
            get => transientBeginProgramPos;
            set => transientBeginProgramPos = value;
        }

        /// <summary>
        /// Unlike the Vec3d program positions, both Mc points are DVec3d, and ToString leaves them
        /// out.
        /// </summary>
        private DVec3d transientBeginMc;
        /// <summary>
        /// 経由始点。補正の軌跡の経由始点です。
        /// </summary>
        public DVec3d TransientBeginMc
        {
            get => transientBeginMc;
            set => transientBeginMc = value;
        }

        private Vec3d transientEndProgramPos;
        /// <summary>
        /// 経由終点。これを経て補正されます。
        /// </summary>
        public Vec3d TransientEndProgramPos
        {
            get => transientEndProgramPos;
            set => transientEndProgramPos = value;
        }

        private DVec3d transientEndMc;
        /// <summary>
        /// 経由終点。補正の軌跡の経由終点です。
        /// </summary>
        public DVec3d TransientEndMc
        {
            get => transientEndMc;
            set => transientEndMc = value;
        }

        private Vec3d centerProgramPos;
        /// <summary>
        /// 中心位置。プログラム座標系上。
        /// </summary>
        public Vec3d CenterProgramPos
        {
            get => centerProgramPos;
            set => centerProgramPos = value;
        }

        /// <inheritdoc/>
        public override string ToString()
            => $"補正位置(Program):{CompensatedPosOnProgramCoordinate},始経由位置(Program):{TransientBeginProgramPos},終経由位置(Program):{TransientEndProgramPos},中心位置(Program):{CenterProgramPos}";
    }
}
