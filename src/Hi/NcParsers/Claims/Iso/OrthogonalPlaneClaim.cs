/*
 * Holds the plane selection, G17 by default, as its single modal flag, which G68CoordinateClaim
 * reads when IJK is all NaN.
 */
using DrameLio.Args;

namespace Hi.NcParsers.Claims.Iso
{
    [Obsolete]
    public class OrthogonalPlaneClaim : IModalFlagClaim
    {
        private OrthogonalPlaneFlag orthogonalPlaneFlag = OrthogonalPlaneFlag.G17;
        public OrthogonalPlaneFlag OrthogonalPlaneFlag { get => orthogonalPlaneFlag; set => orthogonalPlaneFlag = value; }

        public object[] ModalFlags => [OrthogonalPlaneFlag];
    }
}
