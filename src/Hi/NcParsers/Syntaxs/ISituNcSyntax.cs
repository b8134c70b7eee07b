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
  static string UndefinedKey => nameof(UndefinedKey);
  static string UndefinedKey2 => nameof(UndefinedKey2);
  static string UndefinedKey3 => nameof(UndefinedKey3);

  void Build(
    LazyLinkedListNode<SyntaxPiece> syntaxPieceNode,
    List<INcDependency> ncDependencyList,
    NcDiagnosticProgress ncDiagnosticProgress);
}
