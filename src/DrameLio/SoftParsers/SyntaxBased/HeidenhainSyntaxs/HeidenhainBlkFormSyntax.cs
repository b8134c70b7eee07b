/*
 * Reads a BLK FORM entry. It acts only when GrabFlag finds and strips BlkFormFlag. Into the
 * CategoryBlkForm object of a clone it stores the workpiece dimension text (trimmed, upper-case)
 * and the modifier's first group (upper-case). RemoveExistingTags then pulls the BlkFormTagList
 * values from what remains, and the leftover text becomes the new script.
 */
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Hi.Common;
using DrameLio.SoftParsers.Syntaxs;

namespace DrameLio.SoftParsers.SyntaxBased.HeidenhainSyntaxs;
/// <summary>
/// Heidenhain BLK FORM syntax.
/// </summary>
public partial class HeidenhainBlkFormSyntax : INcSyntax{
    /// <summary>
    /// Tag names for BLK FORM.
    /// </summary>
    public static readonly string[] BlkFormTagList = new[]{
        TagMinX, TagMinY, TagMinZ,
        TagMaxX, TagMaxY, TagMaxZ,
        TagSpindleDirection
    };

    /// <inheritdoc/>
    public string Name => SyntaxName;

    /// <inheritdoc/>
    public JsonObject ToArranged(JsonObject src){
        var str = src[ScriptKey] ?. GetValue<string>();

        if (str == null){
            return src;
        }

        // When the flag is absent, the partly processed str is discarded and src is returned.
        if (!SoftNcUtil.GrabFlag(ref str, BlkFormFlag)){
            return src;
        }

        var obj = src.DeepClone() as JsonObject;
        var reader = global::Hi.Common.JsonUtil.CallJsonObjectByPath(
             obj,
             new[]{CategoryBlkForm}
         );

        var workpieceMatch = Regex.Match(
             str,
             WorkpiecePattern,
             RegexOptions.IgnoreCase
         );

        if (workpieceMatch.Success){
            reader[TagWorkpieceDimensions] = workpieceMatch.Value.Trim().ToUpper();
            // Replace removes every occurrence of the matched text.
            str = str.Replace(workpieceMatch.Value, string.Empty);
        }

        var modifierMatch = Regex.Match(
             str,
             ModifierPattern,
             RegexOptions.IgnoreCase
         );

        if (modifierMatch.Success){
            reader[TagModifier] = modifierMatch.Groups[1].Value.ToUpper();
            // Keeps only the text after the modifier, so anything before it is dropped as well.
            str = str.Substring(modifierMatch.Index + modifierMatch.Length);
        }

        // Runs after both removals so tag values are read only from the remaining text.
        NcSyntaxUtil.RemoveExistingTags(
             obj,
             new[]{CategoryBlkForm},
             ref str,
             BlkFormTagList,
             VariableTag
         );

        SoftNcUtil.SetScript(
             obj,
             str
        );

        return obj;
    }
}
