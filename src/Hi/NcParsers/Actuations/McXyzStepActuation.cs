/*
 * Turns the machine XYZ claim on a semantic piece into at most one immediate step act.
 */
namespace Hi.NcParsers.Actuations
{
    using Hi.Common.Collections;
    using Hi.NcParsers.Claims;
    using Hi.NcParsers.Semantics;
    using DrameLio.Acts;
    using System.Collections.Generic;
    using System.Linq;

    public class McXyzStepActuation : INcActuation
    {
        public IEnumerable<IAct> Resolve(LazyLinkedListNode<SemanticPiece> node)
        {
            // Only the first IMcXyzClaim counts; any further claims on the same piece are ignored.
            var mcXyzClaim =
                node.Value.ClaimList.
                OfType<IMcXyzClaim>().
                FirstOrDefault();
            // No act is produced when the claim is missing or holds no position; otherwise the
            // step uses zero duration.
            if(mcXyzClaim?.McXyz == null)
                yield break;
            else
                yield return new ActMcXyzStep(mcXyzClaim.McXyz, System.TimeSpan.Zero);
        }
    }
}
