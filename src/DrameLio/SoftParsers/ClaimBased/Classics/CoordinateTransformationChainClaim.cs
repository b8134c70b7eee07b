/*
 * Combines a list of coordinate transformation claims into one claim. The position matrix starts
 * from identity and multiplies in each member's position matrix in reverse list order. The
 * coordinate matrix multiplies in the members' coordinate matrices in list order. An empty list
 * yields identity for both.
 */
using Hi.GeometrySimulation;
using Hi.Geom;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DrameLio.SoftParsers.ClaimBased.Classics
{
	public class CoordinateTransformationChainClaim : ICoordinateTransformationClaim
	{
		public List<ICoordinateTransformationClaim> CoordinateTransformationClaimList => CoordinateTransformationClaimList_;
		/// <summary>
		/// The field is readonly, so callers fill this one list in place rather than replace it.
		/// </summary>
		readonly List<ICoordinateTransformationClaim> CoordinateTransformationClaimList_ = new();
		public Mat4d PosTransformMat4d
		{
			get
			{
				var posTransformMat4d = Mat4d.Idt;
				// Reversing makes the product read last member times each earlier one down to the
				// first, the mirror of the coordinate product below.
				foreach (var i in CoordinateTransformationClaimList.Select(i => i.PosTransformMat4d).Reverse())
				{
					posTransformMat4d *= i;
				}
				return posTransformMat4d;
			}
		}
		public Mat4d CdnTransformMat4d
		{
			get
			{
				var cdnTransformMat4d = Mat4d.Idt;
				foreach (var i in CoordinateTransformationClaimList.Select(i => i.CdnTransformMat4d))
				{
					cdnTransformMat4d *= i;
				}
				return cdnTransformMat4d;
			}
		}
	}
}
