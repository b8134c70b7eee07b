/*
 * Build returns nothing, so its work shows only through the syntax piece node, the dependency list
 * or the diagnostic progress it is given.
 */
using Hi.Common.Collections;
using Hi.Common.XmlUtils;
using Hi.NcParsers.Dependencys;

namespace Hi.NcParsers.Syntaxs;

public interface ISituNcSyntax : INcSyntax, IMakeXmlSource
{
  void Build(
    LazyLinkedListNode<SyntaxPiece> syntaxPieceNode,
    List<INcDependency> ncDependencyList,
    NcDiagnosticProgress ncDiagnosticProgress);
}
