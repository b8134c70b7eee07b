/*
 * Holds the active orthogonal plane, G17 unless set, as its only modal flag. G68 claims read it
 * when they have no IJK axis.
 */
using Hi.GeometrySimulation;
using DrameLio.Args;

namespace DrameLio.SoftParsers.ClaimBased.Iso
{
	public class OrthogonalPlaneClaim : IModalFlagClaim
	{
		public OrthogonalPlaneFlag OrthogonalPlaneFlag { get; set; } = OrthogonalPlaneFlag.G17;
		public object[] ModalFlags => new object[] { OrthogonalPlaneFlag };
	}
}
