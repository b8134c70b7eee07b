/*
 * Pulls numbered codes, such as a prefix followed by a number, out of the script. It appends each
 * matched text to a JSON array at CategoryPath in a clone and removes it from the script.
 * AllowDecimal chooses whether the number may have a fractional part. Matching ignores case, and
 * an entry with no script or no match comes back unchanged.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Hi.Common;

namespace DrameLio.SoftParsers.SyntaxBased;
/// <summary>
/// Numbered flag syntax.
/// </summary>
public partial class NumberedFlagSyntax : INcSyntax{
    private List<string> categoryPath;
    private List<string> codePrefixes;
    private bool allowDecimal;

    /// <summary>
    /// Tag category path, Sequential ordering.
    /// </summary>
    public List<string> CategoryPath{
        get => this.categoryPath;
        set => this.categoryPath = value;
    }

    /// <summary>
    /// Tag flag code expression.
    /// </summary>
    public List<string> CodePrefixes{
        get => this.codePrefixes;
        set => this.codePrefixes = value;
    }

    /// <summary>
    /// Whether decimal numbers are allowed.
    /// </summary>
    public bool AllowDecimal{
        get => this.allowDecimal;
        set => this.allowDecimal = value;
    }

    /// <summary>
    /// Constructor.
    /// </summary>
    /// <param name="categoryPath"></param>
    /// <param name="codePrefixes"></param>
    /// <param name="allowDecimal"></param>
    public NumberedFlagSyntax(IEnumerable<string> categoryPath, IEnumerable<string> codePrefixes, bool allowDecimal = true){
        this.CategoryPath = new List<string>(categoryPath);
        this.CodePrefixes = new List<string>(codePrefixes);
        this.AllowDecimal = allowDecimal;
    }

    /// <inheritdoc/>
    public string Name => SyntaxName;

    /// <inheritdoc/>
    public JsonObject ToArranged(JsonObject src){
        var str = src[ScriptKey] ?. GetValue<string>();

        if (str == null){
            return src;
        }

        // The escaped prefixes form one alternation group. For ["G","M"] that is GroupBegin + "G"
        // + Alternation + "M" + GroupEnd.
        var flags = GroupBegin + string.Join(Alternation, this.codePrefixes.Select(Regex.Escape)) + GroupEnd;
        // With AllowDecimal false, only integer forms are accepted after the prefix.
        var number = this.AllowDecimal ? DecimalNumberPattern : IntegerNumberPattern;
        var regex = SoftNcUtil.RegexFlagPrefix
           + flags
           + number
           + DigitHtAndOrWs;

        // Matches are non-overlapping and left to right, as the index shifting below requires.
        var matches = Regex.Matches(str, regex, RegexOptions.IgnoreCase);

        if (!matches.Any()){
            return src;
        }

        var obj = src.DeepClone() as JsonObject;

        var reader = JsonUtil.CallJsonArrayByPath(
             obj,
             this.categoryPath
        );

        // Indices are from the original string. Matches at 2 (length 3) and 8 (length 4) are
        // removed at 2 and then at 8 - 3 = 5.
        var removedLength = 0;
        foreach (var match in matches){
            var flag = (match as Match).Value;
            // Stores the full matched text, including the prefix, the number and whatever trailing
            // characters DigitHtAndOrWs consumed.
            reader.Add(flag);
            str = str.Remove((match as Match).Index - removedLength, flag.Length);
            removedLength += flag.Length;
        }

        SoftNcUtil.SetScript(
             obj,
             str
        );

        return obj;
    }
}
