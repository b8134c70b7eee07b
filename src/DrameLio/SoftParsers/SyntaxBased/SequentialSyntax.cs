/*
 * Runs a list of syntaxes in order, passing each one's output to the next, so the list order
 * decides which syntax sees which text. The name defaults to ScriptSequentialSyntax and can be
 * set.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using DrameLio.SoftParsers.SyntaxBased;

namespace DrameLio.SoftParsers.SyntaxBased;
/// <summary>
/// Invokes multiple syntaxes in sequence.
/// </summary>
public partial class SequentialSyntax : INcSyntax{
    public List<INcSyntax> SyntaxList => this.syntaxList;

    readonly List<INcSyntax> syntaxList = new List<INcSyntax>();

    private string name = ScriptSequentialSyntax;

    /// <summary>
    /// constructor.
    /// </summary>
    public SequentialSyntax(){
    }

    /// <summary>
    /// constructor.
    /// </summary>
    /// <param name="syntaxes"></param>
    public SequentialSyntax(IEnumerable<INcSyntax> syntaxes){
        // ToList copies the sequence, so later changes to the passed collection are not seen.
        this.syntaxList = syntaxes.ToList();
    }

    /// <inheritdoc/>
    public string Name{
        get => this.name;
        set => this.name = value;
    }

    /// <inheritdoc/>
    public JsonObject ToArranged(JsonObject src){
        // With an empty list, src itself is returned.
        var obj = src;

        foreach (var syntax in this.SyntaxList){
            obj = syntax.ToArranged(obj);
        }

        return obj;
    }
}
