/*
 * Represents a work-offset translation. PosTransformMat4d translates by PointTranslationXyz and
 * CdnTransformMat4d by its negation, so each undoes the other.
 */
using Hi.Geom;

namespace Hi.NcParsers.Claims.Iso
{
    [Obsolete]
    public class G54CoordinateClaim : ICoordinateTranslationClaim, ICoordinateMarkClaim, IModalFlagClaim
    {
        private Vec3d XYZ_mm = Vec3d.Zero;
        public Vec3d PointTranslationXyz { get => XYZ_mm; set => XYZ_mm = value; }

        public Mat4d PosTransformMat4d => new(PointTranslationXyz);

        public Mat4d CdnTransformMat4d => new(-PointTranslationXyz);

        private double g54SeriesCode;
        public double G54SeriesCode { get => g54SeriesCode; set => g54SeriesCode = value; }

        /// <summary>
        /// A fractional part above 0.01 picks the F1 parameter, otherwise F0, so 54 takes F0 and
        /// 55.1 takes F1.
        /// </summary>
        public object CoordinateMark
            => "G" + (G54SeriesCode % 1 > 0.01 ? G54SeriesCode.ToString(FormatExtensions.F1BakedParam) : G54SeriesCode.ToString(FormatExtensions.F0BakedParam));//G55.1の可能性を大切にしている。

        public object[] ModalFlags => [CoordinateMark];
    }
}
