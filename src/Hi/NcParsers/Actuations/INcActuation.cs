/*
 * Declares a step that turns one semantic piece node into zero or more acts.
 */
namespace Hi.NcParsers.Actuations
{
    using Hi.Common.Collections;
    using Hi.NcParsers.Semantics;
    using DrameLio.Acts;
    using System.Collections.Generic;

    public interface INcActuation
    {
        IEnumerable<IAct> Resolve(LazyLinkedListNode<SemanticPiece> node);
    }
}
