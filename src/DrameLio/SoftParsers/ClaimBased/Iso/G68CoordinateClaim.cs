/*
 * Rotation claim whose position matrix is a rotation of R degrees times a translation by
 * RotationCenter, with the coordinate matrix as its inverse. The axis comes from IJK when any
 * component is set. When all three are NaN it comes from the plane claim returned by the stored
 * getter. The mark joins a prefix, the IJK words and R.
 */
using Hi.GeometrySimulation;
using Hi.Geom;
using DrameLio.Args;
using System;
using System.Linq;
using Hi.Common;

namespace DrameLio.SoftParsers.ClaimBased.Iso
{
	public class G68CoordinateClaim : ICoordinateTransformationClaim
	{
		public Vec3d RotationCenter { get; set; }
		public Vec3d IJK { get; set; }
		public double R { get; set; }
		/// <summary>
		/// The getter is only stored here and is called each time the position matrix is read with
		/// an all-NaN IJK, so it sees the plane current at that moment.
		/// </summary>
		public G68CoordinateClaim(Vec3d rotationCenter, Vec3d IJK, double R, Func<OrthogonalPlaneClaim?>? orthogonalPlaneClaimGetter)
		{
			RotationCenter = rotationCenter;
			this.IJK = IJK;
			this.R = R;
			OrthogonalPlaneClaimGetter = orthogonalPlaneClaimGetter;
		}
		public Func<OrthogonalPlaneClaim?>? OrthogonalPlaneClaimGetter { get; set; }
		public object CoordinateMark
		{
			get
			{
				// Each component is lettered by its index, I, J or K, and a NaN component
				// contributes a fixed text instead of a letter and value.
				var ijkText = string.Concat(IJK.Enumerate().Select((i, j) => double.IsNaN(i) ? Reg.G68CoordinateClaim.G68CoordinateClaimCoordinateMark2StringJoin1 : (char)('I' + j) + i.ToString(Reg.G68CoordinateClaim.G68CoordinateClaimCoordinateMark4Value)));
				return Reg.G68CoordinateClaim.G68CoordinateClaimCoordinateMarkG68 + ijkText + Reg.G68CoordinateClaim.G68CoordinateClaimCoordinateMarkReturnR + R.ToString(Reg.G68CoordinateClaim.G68CoordinateClaimCoordinateMarkReturnRFormatProviderRInvariantCulture);
			}
		}
		public object[] ModalFlags => new object[] { CoordinateMark };
		public Mat4d PosTransformMat4d
		{
			get
			{
				Mat4d multi;
				if (IJK.IsAllNaN)
				{
					var orthogonalPlaneFlag = OrthogonalPlaneClaimGetter?.Invoke()?.OrthogonalPlaneFlag;
					// A missing getter, a null claim or a null flag all end as null here and lead
					// to the throw below.
					var planeId = (int?)orthogonalPlaneFlag;
					if (planeId == null)
					{
						throw new InternalException(Reg.G68CoordinateClaim.G68CoordinateClaimPosTransformMat4dPlaneIdNull_OrthogonalPlaneFlagThrowInternalException);
					}
					// The plane's integer value goes into the axis, and R is converted from
					// degrees before the rotation is built.
					multi = new(new Vec3d(planeId.Value, 1, 0, 0), MathUtil.ToRad(R));
				}
				else
				{
					// NaN components become zero before normalizing, so IJK (NaN, NaN, 2) gives
					// the axis (0, 0, 1).
					multi = new(new Vec3d(IJK).SetEachNanToZero().GetNormalized(), MathUtil.ToRad(R));
				}
				var trans = new Mat4d(RotationCenter);
				// Rotation times translation in this order, and swapping the operands changes the
				// result.
				return multi * trans;
			}
		}
		/// <summary>
		/// Recomputed on every read, including any plane lookup and its possible throw.
		/// </summary>
		public Mat4d CdnTransformMat4d => PosTransformMat4d.Inverse();
	}
}
