/*
 * On an LblPattern match, stores the first captured group as TagIndex under TagLabelNumber in a
 * clone and removes the matched text from the script.
 */
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Hi.Common;

namespace DrameLio.SoftParsers.SyntaxBased.HeidenhainSyntaxs;
/// <summary>
/// Heidenhain LBL syntax.
/// </summary>
public partial class HeidenhainLblSyntax : INcSyntax{
    /// <inheritdoc/>
    public string Name => SyntaxName;

    /// <inheritdoc/>
    public JsonObject ToArranged(JsonObject src){
        var str = src[ScriptKey] ?. GetValue<string>();

        if (str == null){
            return src;
        }

        var match = Regex.Match(
             str,
             LblPattern,
             RegexOptions.IgnoreCase
         );

        if (!match.Success){
            return src;
        }

        var obj = src.DeepClone() as JsonObject;

        // The captured label text is stored as a string, not parsed as a number.
        global::Hi.Common.JsonUtil.CallJsonObjectByPath(
                    obj,
                    new[]{TagLabelNumber}
                )[TagIndex] =
            match.Groups[1].Value;

        // Replace removes every occurrence of the matched text.
        str = str.Replace(match.Value, string.Empty);
        SoftNcUtil.SetScript(obj, str);

        return obj;
    }
}
