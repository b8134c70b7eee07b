/*
 * Recognises a CALL PGM or a CALL LBL entry, trying CALL PGM first; the first success wins. The
 * call type and target are written into the CategoryCall object of a clone, the matched text is
 * removed from the script, and the clone is returned. With no match, src is returned.
 */
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Hi.Common;
using DrameLio.SoftParsers.Syntaxs;

namespace DrameLio.SoftParsers.SyntaxBased.HeidenhainSyntaxs;
/// <summary>
/// Heidenhain CALL syntax.
/// </summary>
public partial class HeidenhainCallSyntax : INcSyntax{
    /// <inheritdoc/>
    public string Name => SyntaxName;

    /// <inheritdoc/>
    public JsonObject ToArranged(JsonObject src){
        var str = src[ScriptKey] ?. GetValue<string>();
        if (str == null){
            return src;
        }

        // The clone is made before matching and is discarded when neither pattern matches.
        var obj = src.DeepClone() as JsonObject;

        // CALL PGM file.H
        var callPgmMatch = Regex.Match(
             str,
             CallPgmPattern,
             RegexOptions.IgnoreCase
         );

        if (callPgmMatch.Success){
            var reader = global::Hi.Common.JsonUtil.CallJsonObjectByPath(
                 obj,
                 new[]{CategoryCall}
             );

            reader[TypeKeyword] = ValueCallPgm;
            reader[ValueKeyword] = callPgmMatch.Groups[1].Value;
            // Group 2 is optional; the label number is written only when it took part in the
            // match.
            if (callPgmMatch.Groups[2].Success){
                reader[TagLabelNumber] = callPgmMatch.Groups[2].Value;
            }

            // Replace removes every occurrence of the matched CALL PGM text.
            str = str.Replace(callPgmMatch.Value, string.Empty);
            SoftNcUtil.SetScript(obj, str);
            return obj;
        }

        // CALL LBL label
        var callLblMatch = Regex.Match(
             str,
             CallLblPattern,
             RegexOptions.IgnoreCase
         );

        if (callLblMatch.Success){
            var reader = global::Hi.Common.JsonUtil.CallJsonObjectByPath(
                 obj,
                 new[]{CategoryCall}
             );

            reader[TypeKeyword] = ValueLabel;
            reader[ValueKeyword] = callLblMatch.Groups[1].Value;

            str = str.Replace(callLblMatch.Value, string.Empty);
            SoftNcUtil.SetScript(obj, str);
            return obj;
        }

        return src;
    }
}
