/*
 * Reads a block number written with a configurable head symbol, such as "P". It stores the symbol
 * and the parsed integer under BlockNumberNode in a clone and strips that prefix from the script.
 */
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace DrameLio.SoftParsers.SyntaxBased.IndexSyntaxs;
/// <summary>
/// Head number index syntax.
/// </summary>
public partial class HeadIndexSyntax : INcSyntax{
    private string headSymbol;

    /// <summary>
    /// Constructor.
    /// </summary>
    /// <param name="headSymbol"></param>
    public HeadIndexSyntax(string headSymbol){
        this.HeadSymbol = headSymbol;
    }

    /// <summary>
    /// Head symbol(e.g. "P" for OKUMA)
    /// </summary>
    public string HeadSymbol{
        get => this.headSymbol;
        set => this.headSymbol = value;
    }

    /// <inheritdoc/>
    public string Name => SyntaxName;

    /// <inheritdoc/>
    public JsonObject ToArranged(JsonObject src){
        var str = src[ScriptKey] ?. GetValue<string>();

        if (str == null){
            return src;
        }

        // The symbol is escaped so it matches literally; no IgnoreCase is given, so the match is
        // case-sensitive.
        var match = Regex.Match(
             str,
             BlockNumberPattern + Regex.Escape(this.HeadSymbol) + WordAndOrWs
         );

        if (!match.Success){
            return src;
        }

        var obj = src.DeepClone() as JsonObject;

        var blockNumber = global::Hi.Common.JsonUtil.CallJsonObjectByPath(
             obj,
             new[]{BlockNumberNode}
         );

        blockNumber[TypeKeyword] = this.HeadSymbol;
        // The number is read by dropping HeadSymbol.Length characters from the front of the match,
        // so head "P" with match "P120" gives 120.
        blockNumber[ValueKeyword] = int.Parse(match.Value.Substring(this.HeadSymbol.Length));

        // Cuts the match's length from the start of the string, which removes the match itself
        // only when it began at index 0.
        str = str.Substring(match.Value.Length);

        SoftNcUtil.SetScript(
             obj,
             str
        );

        return obj;
    }
}
