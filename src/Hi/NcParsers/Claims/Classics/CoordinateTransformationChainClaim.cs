/*
 * Combines a list of coordinate transformation claims into one matrix for each direction by
 * multiplying onto the identity; an empty list yields Mat4d.Idt for both.
 */
using Hi.Geom;
using Hi.NcParsers.Claims;

namespace Hi.NcParsers.Claims.Classics
{
    [Obsolete]
    public class CoordinateTransformationChainClaim : ICoordinateTransformationClaim
    {
        private readonly List<ICoordinateTransformationClaim> coordinateTransformationClaimList = new List<ICoordinateTransformationClaim>();

        public List<ICoordinateTransformationClaim> CoordinateTransformationClaimList => coordinateTransformationClaimList;

        public Mat4d PosTransformMat4d
        {
            get
            {
                Mat4d totalTransform = Mat4d.Idt;
                // Position matrices are multiplied in reverse list order, so claims A, B, C give
                // Idt·C·B·A.
                foreach (var mat in CoordinateTransformationClaimList.Select(a => a.PosTransformMat4d).Reverse())
                    totalTransform *= mat;
                return totalTransform;
            }
        }

        public Mat4d CdnTransformMat4d
        {
            get
            {
                Mat4d totalTransform = Mat4d.Idt;
                // Coordinate matrices are multiplied in list order, A·B·C, opposite to
                // PosTransformMat4d.
                foreach (var mat in CoordinateTransformationClaimList.Select(a => a.CdnTransformMat4d))
                    totalTransform *= mat;
                return totalTransform;
            }
        }
    }
}
