/*
 * Represents a coordinate rotation. PosTransformMat4d rotates by R, passed through MathUtil.ToRad,
 * about the IJK axis, times a translation to RotationCenter, and CdnTransformMat4d inverts it.
 * When IJK is all NaN, the axis comes from the getter's plane claim.
 */
using System.Linq;
using Hi.Common;
using Hi.Geom;
using DrameLio.Args;

namespace Hi.NcParsers.Claims.Iso
{
    [Obsolete]
    public class G68CoordinateClaim : ICoordinateTransformationClaim, ICoordinateMarkClaim
    {
        /// <remarks>既存の回転軸設計上の座標系に、さらに回転用の座標系を加えるイメージになる。
        /// ワーク座標系のイメージを持たせていることを踏まえて前向きに捉えるなら、
        /// ワーク座標系をフレキシブルにできると思われる。</remarks>
        private Vec3d rotationCenter;

        /// <remarks>既存の回転軸設計上の座標系に、さらに回転用の座標系を加えるイメージになる。
        /// ワーク座標系のイメージを持たせていることを踏まえて前向きに捉えるなら、
        /// ワーク座標系をフレキシブルにできると思われる。</remarks>
        public Vec3d RotationCenter { get => rotationCenter; set => rotationCenter = value; }

        private Vec3d iJK;
        public Vec3d IJK { get => iJK; set => iJK = value; }

        private double r;
        public double R { get => r; set => r = value; }

        public Func<OrthogonalPlaneClaim?>? OrthogonalPlaneClaimGetter { get; set; }

        public G68CoordinateClaim(Vec3d rotationCenter, Vec3d IJK, double R, Func<OrthogonalPlaneClaim?>? orthogonalPlaneClaimGetter)
        {
            RotationCenter = rotationCenter;
            this.IJK = IJK;
            this.R = R;
            OrthogonalPlaneClaimGetter = orthogonalPlaneClaimGetter;
        }

        /// <summary>
        /// Each non-NaN IJK component follows its letter and NaN ones become empty text, joined
        /// with no separator, then a comma and R with five decimals. IJK (NaN, NaN, 1) gives G68, K
        /// and the formatted 1.
        /// </summary>
        public object CoordinateMark => $"{"G68"}{string.Join((string)null!, IJK.Enumerate().Select((value, index) => double.IsNaN(value) == false ? "IJK"[index] + value.ToString(FormatExtensions.FDECIMALBakedParam) : ""))},{R:F5}";

        public object[] ModalFlags => [CoordinateMark];

        public Mat4d PosTransformMat4d
        {
            get
            {
                // The plane flag's integer value goes into Vec3d with 1, 0, 0; a missing getter or
                // a null claim throws InternalException.
                if (IJK.IsAllNaN)
                    return new Mat4d(new Vec3d((int?)OrthogonalPlaneClaimGetter?.Invoke()?.OrthogonalPlaneFlag ?? throw new InternalException("想定12154至"), 1, 0, 0), MathUtil.ToRad(R)) * new Mat4d(RotationCenter);

                // NaN components become 0 before normalizing, so IJK (NaN, 0, 2) gives axis (0, 0,
                // 1).
                return new Mat4d(new Vec3d(IJK).SetEachNanToZero().GetNormalized(), MathUtil.ToRad(R)) * new Mat4d(RotationCenter);
            }
        }

        public Mat4d CdnTransformMat4d => PosTransformMat4d.Inverse();
    }
}
