/*
 * Declares a named syntax step that builds on one syntax piece node.
 */
namespace Hi.NcParsers.Syntaxs.Derived
{
    using Hi.Common.Collections;

    public interface INcSyntax
    {
        string Name { get; }
        void Build(LazyLinkedListNode<SyntaxPiece> syntaxPieceNode);
    }
}
