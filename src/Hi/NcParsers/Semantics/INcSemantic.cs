/*
 * Turns one syntax piece node into a sequence of IAct results, given the dependency list and a
 * diagnostic progress; DisplayName labels each semantic.
 */
using Hi.Common.Collections;
using Hi.Common.XmlUtils;
using Hi.NcParsers.Dependencys;
using Hi.NcParsers.Syntaxs;
using DrameLio.Acts;

namespace Hi.NcParsers.Semantics;

public interface INcSemantic : IMakeXmlSource
{
  string DisplayName { get; }

  IEnumerable<IAct> Resolve(
    LazyLinkedListNode<SyntaxPiece> syntaxPieceNode,
    List<INcDependency> dependencyList,
    NcDiagnosticProgress ncDiagnosticProgress);
}
