/*
 * Pulls tag-value setups out of a statement and stores them under CategoryPath. Build lets
 * NcSyntaxUtil.GrabTagSetup collect pairs for TagList from the statement, passing VariableTag
 * along. When any pairs exist, NcSyntaxUtil.SetSetup writes them, converting each value through
 * the virtual ToSetupJsonNode, and the shortened statement is stored. The float and integer
 * subclasses change only that conversion.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Hi.Common.Collections;

namespace Hi.NcParsers.Syntaxs.Derived;

public class TagSetupSyntax : INcSyntax
{
    #region Public Properties

    public string VariableTag { get; set; }

    public List<string> CategoryPath { get; set; }

    public List<string> TagList { get; set; }

    #endregion


    #region Life Cycles

    /// <param name="categoryPath">例如["setup"]、["setup","tool"]、["setup","movables"]</param>
    public TagSetupSyntax(IEnumerable<string> categoryPath, IEnumerable<string> tags, string variableTag)
    {
        CategoryPath = new List<string>(categoryPath);
        TagList      = new List<string>(tags);
        VariableTag  = variableTag;
    }

    #endregion


    #region Implementation of INcSyntax

    /// <summary>
    /// Uses the runtime type name, so each subclass reports its own name.
    /// </summary>
    public string Name => GetType().Name;
    
    /// <summary>
    /// By default the raw text is kept as a JSON string.
    /// </summary>
    protected virtual JsonNode? ToSetupJsonNode(string setup) => setup;

    public void Build(LazyLinkedListNode<SyntaxPiece> syntaxPieceNode)
    {
        var jsonObject = syntaxPieceNode.Value.JsonObject;

        var statementString = jsonObject[Constants.str_statement]?.GetValue<string>();
        if (statementString == null)
            return;

        var setupList = NcSyntaxUtil.GrabTagSetup(ref statementString, TagList, VariableTag);
        // When there are no pairs, the statement is left as it is and nothing is written.
        if (!setupList.Any())
            return;
        NcSyntaxUtil.SetSetup(
            jsonObject,  CategoryPath,setupList, ToSetupJsonNode
        );

        SoftNcUtil.SetJsonObject(jsonObject,statementString);
    }

    #endregion
}

public class FloatTagSetupSyntax : TagSetupSyntax
{
    public FloatTagSetupSyntax(IEnumerable<string> categoryPath, IEnumerable<string> tags, string variableTag) : base(categoryPath, tags, variableTag)
    {
    }
    
    /// <summary>
    /// Parses with the invariant culture and the Float style, so "1.5" becomes 1.5 whatever the
    /// machine locale. "1,5" or text such as "#1" stays a string. HeidenhainBlkFormSyntax also uses
    /// this converter.
    /// </summary>
    public static JsonNode? ToFloat(string setup) =>
        double.TryParse(setup
                      , System.Globalization.NumberStyles.Float
                      , System.Globalization.CultureInfo.InvariantCulture
                      , out var num)
            ? num
            : setup;
    protected override JsonNode? ToSetupJsonNode(string setup) => ToFloat(setup);
}

public class IntegerTagSetupSyntax : TagSetupSyntax
{
    public IntegerTagSetupSyntax(IEnumerable<string> categoryPath, IEnumerable<string> tags, string variableTag) : base(categoryPath, tags, variableTag)
    {
    }

    /// <summary>
    /// Uses current-culture integer parsing. "12" becomes 12, while "1.0" or an out-of-range number
    /// stays a string.
    /// </summary>
    public  static JsonNode? ToInteger(string setup) => int.TryParse(setup, out var num) ? num : setup;
    protected override JsonNode? ToSetupJsonNode(string setup) => ToInteger(setup);
}
