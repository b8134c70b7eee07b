/*
 * Plain claim data with six settable positions, four as Vec3d and two as DVec3d; nothing here
 * checks or derives them.
 */
using Hi.Common.FileLines;
using Hi.Geom;

namespace DrameLio.SoftParsers.ClaimBased.Classics
{
    public class RadialRadiusOffsetClaim : IClaim
    {
        public Vec3d CompensatedPosOnProgramCoordinate { get; set; }
        public Vec3d TransientBeginProgramPos { get; set; }
        public DVec3d TransientBeginMc { get; set; }
        public Vec3d TransientEndProgramPos { get; set; }
        public DVec3d TransientEndMc { get; set; }
        public Vec3d CenterProgramPos { get; set; }

        public override string ToString()
        {
            // Only the four Vec3d positions are printed; TransientBeginMc and TransientEndMc are
            // left out.
            return $"Compensated Pos:{CompensatedPosOnProgramCoordinate} Transient Begin Pos: {TransientBeginProgramPos} End Pos: {TransientEndProgramPos} Center Pos: {CenterProgramPos}";
        }
    }
}
