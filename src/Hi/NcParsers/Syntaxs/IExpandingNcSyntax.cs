/*
 * Expands one syntax piece node into a sequence of syntax pieces, given dependencies and a
 * diagnostic progress, on top of the INcSyntax Name.
 */
using Hi.Common.Collections;
using Hi.Common.XmlUtils;
using Hi.NcParsers.Dependencys;

namespace Hi.NcParsers.Syntaxs;

public interface IExpandingNcSyntax : INcSyntax, IMakeXmlSource
{
  IEnumerable<SyntaxPiece> Expand(
    LazyLinkedListNode<SyntaxPiece> syntaxPieceNode,
    List<INcDependency> ncDependencyList,
    NcDiagnosticProgress ncDiagnosticProgress);
}
