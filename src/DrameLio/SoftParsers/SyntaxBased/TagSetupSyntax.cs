/*
 * Takes tag setups for the tags in TagList from the script. GrabTagSetup uses VariableTag for
 * this. The tags are assembled into the object at CategoryPath in a clone, and the stripped script
 * is written back. An entry without a script or without any tag setup is returned unchanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Hi.Common;
using DrameLio.SoftParsers.Syntaxs;

namespace DrameLio.SoftParsers.SyntaxBased;
/// <summary>
/// Tag setup syntax.
/// </summary>
public partial class TagSetupSyntax : INcSyntax{
    private string variableTag;
    private List<string> categoryPath;
    private List<string> tagList;

    /// <summary>
    /// Tag name for tag setup in script.
    /// </summary>
    public string VariableTag{
        get => this.variableTag;
        set => this.variableTag = value;
    }

    /// <summary>
    /// Tag category path, descending order.
    /// </summary>
    public List<string> CategoryPath{
        get => this.categoryPath;
        set => this.categoryPath = value;
    }

    /// <summary>
    /// Tags, not case sensitive.
    /// </summary>
    public List<string> TagList{
        get => this.tagList;
        set => this.tagList = value;
    }

    /// <summary>
    /// Constructor.
    /// </summary>
    /// <param name="categoryPath"></param>
    /// <param name="tags"></param>
    /// <param name="variableTag"></param>
    public TagSetupSyntax(IEnumerable<string> categoryPath,
                           IEnumerable<string> tags,
                           string variableTag){
        this.CategoryPath = new List<string>(categoryPath);
        this.TagList = new List<string>(tags);
        this.VariableTag = variableTag;
    }

    /// <inheritdoc/>
    public string Name => SyntaxName;

    /// <inheritdoc/>
    public JsonObject ToArranged(JsonObject src){
        var str = src[ScriptKey] ?. GetValue<string>();

        if (str == null){
            return src;
        }

        // str is passed by ref and comes back without the grabbed setups.
        var tagSetups = NcSyntaxUtil.GrabTagSetup(
             ref str,
             this.tagList,
             this.variableTag
        );

        // When nothing was grabbed, src is returned and the local str is discarded.
        if (!tagSetups.Any()){
            return src;
        }

        var obj = src.DeepClone() as JsonObject;

        // Works on the clone, so src keeps its original tags and script.
        NcSyntaxUtil.AssembleTagValuesToJsonObject(
             obj,
             this.categoryPath.ToArray(),
             tagSetups
        );

        SoftNcUtil.SetScript(
             obj,
             str
        );

        return obj;
    }
}
