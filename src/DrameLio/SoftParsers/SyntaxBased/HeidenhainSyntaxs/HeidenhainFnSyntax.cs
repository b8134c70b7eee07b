/*
 * Turns an FN entry into a single key/value pair. After the FN flag is found, the code match is
 * removed. The function code is taken with FuncCodePattern, and the rest, minus the code and
 * IdSeparator, becomes the id. The clone drops ScriptKey entirely and stores obj[funcCode] = id.
 */
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace DrameLio.SoftParsers.SyntaxBased.HeidenhainSyntaxs;
/// <summary>
/// Heidenhain FN syntax.
/// </summary>
public partial class HeidenhainFnSyntax : INcSyntax{
    /// <inheritdoc/>
    public string Name => SyntaxName;

    /// <inheritdoc/>
    public JsonObject ToArranged(JsonObject src){
        var str = src[ScriptKey] ?. GetValue<string>();
        if (str == null){
            return src;
        }

        // Find the FN flag
        var flagMatch = Regex.Match(
             str,
             SoftNcUtil.RegexFlagPrefix + FnFlagPattern,
             RegexOptions.IgnoreCase
         );

        if (!flagMatch.Success){
            return src;
        }

        var funcCodeMatch = Regex.Match(
             str,
             SoftNcUtil.RegexFlagPrefix + FnCodePattern,
             RegexOptions.IgnoreCase
         );

        str = str.Replace(funcCodeMatch.Value, string.Empty);
        var funcCode = Regex.Match(
                                 str,
                                 FuncCodePattern
                             )
                            .Value;

        // Everything left after removing the code and the separators counts as the id.
        var id = str.Replace(funcCode, string.Empty).Replace(IdSeparator, string.Empty);

        str = null;

        var obj = src.DeepClone() as JsonObject;
        // The script is removed rather than rewritten, so later syntaxes in a chain see no script
        // and return their input.
        obj.Remove(ScriptKey);
        obj[funcCode] = id;
        return obj;
    }
}
