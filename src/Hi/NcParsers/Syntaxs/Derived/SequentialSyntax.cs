/*
 * Composite syntax that runs each syntax in SyntaxList on the same node, in list order. Each one
 * sees the statement as left by those before it.
 */
using System.Collections.Generic;
using System.Linq;
using Hi.Common.Collections;

namespace Hi.NcParsers.Syntaxs.Derived;

public class SequentialSyntax : INcSyntax
{
    private readonly List<INcSyntax> _syntaxList = new List<INcSyntax>();

    /// <summary>
    /// Exposes the live list, so adding to it changes later Build calls. The default constructor
    /// leaves the list empty, which makes Build do nothing.
    /// </summary>
    public List<INcSyntax> SyntaxList => _syntaxList;

    private string _name = NcSyntaxNames.Sequential;

    public SequentialSyntax()
    {
    }

    public SequentialSyntax(IEnumerable<INcSyntax> syntaxes)
    {
        _syntaxList = syntaxes.ToList();
    }

    /// <summary>
    /// Name defaults to NcSyntaxNames.Sequential and can be replaced.
    /// </summary>
    public string Name { get => _name; set => _name = value; }

    public void Build(LazyLinkedListNode<SyntaxPiece> syntaxPieceNode)
    {
        foreach (var syntax in SyntaxList) syntax.Build(syntaxPieceNode);
    }
}
