using System;
using System.Linq;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Hi.Common;

namespace DrameLio.SoftParsers.SyntaxBased.HeidenhainSyntaxs;
/// <summary>
/// Heidenhain CYCL DEF syntax.
/// </summary>
public partial class HeidenhainCyclDefSyntax : INcSyntax{
    /// <summary>
    /// The constant "CYCL DEF".
    /// </summary>
    public const string CyclDefConst = "CYCL DEF";

    /// <inheritdoc/>
    public string Name => SyntaxName;

    /// <inheritdoc/>
    public JsonObject ToArranged(JsonObject src){
        var str = src[ScriptKey] ?. GetValue<string>();
        if (str == null){
            return src;
        }

        // Find CYCL DEF followed by cycle number
        var cycleMatch = Regex.Match(
             str,
             SoftNcUtil.RegexFlagPrefix + Regex.Escape(HeidenhainCyclDefSyntax.CyclDefConst) + CycleNumberPattern,
             RegexOptions.IgnoreCase
         );

        if (!cycleMatch.Success){
            return src;
        }

        var cyclDefWithNumber = cycleMatch.Value;

        // Remove CYCL DEF followed by cycle number
        str = Regex.Replace(str,
            SoftNcUtil.RegexFlagPrefix + Regex.Escape(cyclDefWithNumber) + CycleTrailPattern,
            string.Empty,
            RegexOptions.IgnoreCase
        );

        var obj = src.DeepClone() as JsonObject;

        // Extract cycle number
        var cycleNumberStr = cyclDefWithNumber.Replace(HeidenhainCyclDefSyntax.CyclDefConst, string.Empty, StringComparison.OrdinalIgnoreCase);
        obj[HeidenhainCyclDefSyntax.CyclDefConst] = int.Parse(cycleNumberStr);

        // The first remaining line holds the parameters
        var lines = str.Split(Environment.NewLine).ToList();
        obj[TagParameters] = lines[0].Trim();
        lines.RemoveAt(0);

        str = string.Join(Environment.NewLine, lines);

        SoftNcUtil.SetScript(obj, str);
        return obj;
    }
}
