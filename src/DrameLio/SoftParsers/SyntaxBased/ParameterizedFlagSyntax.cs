/*
 * Reads codes that carry parameters, such as a code followed by axis words. It repeatedly finds
 * the leftmost code, cuts off any terminator text after it, and lets GrabTagSetup take parameter
 * setups from the text in between. The result is stored as an object keyed by upper-cased
 * parameter tag, under the code, in the object at CategoryPath of a clone. Each pass rebuilds the
 * script without the code and the grabbed parameters and searches again until no code is left.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Hi.Common;
using DrameLio.SoftParsers.Syntaxs;

namespace DrameLio.SoftParsers.SyntaxBased;
/// <summary>
/// Flag with parameters (e.g. G54 X10 Y20).
/// </summary>
public partial class ParameterizedFlagSyntax : INcSyntax{
    private List<string> categoryPath;
    private List<string> codePrefixes;
    private List<string> paramPrefixes;
    private string varPrefix;
    private List<string> terminateWords;

    /// <summary>
    /// Tag category path, Sequential ordering.
    /// </summary>
    public List<string> CategoryPath{
        get => this.categoryPath;
        set => this.categoryPath = value;
    }

    /// <summary>
    /// Flag code expression.
    /// </summary>
    public List<string> CodePrefixes{
        get => this.codePrefixes;
        set => this.codePrefixes = value;
    }

    /// <summary>
    /// The parameter expression.
    /// </summary>
    public List<string> ParamPrefixes{
        get => this.paramPrefixes;
        set => this.paramPrefixes = value;
    }

    /// <summary>
    /// The tag of the variable.
    /// </summary>
    public string VarPrefix{
        get => this.varPrefix;
        set => this.varPrefix = value;
    }

    /// <summary>
    /// Words that terminate parameter sequence (e.g. "LD" for PSTOP).
    /// </summary>
    public List<string> TerminateWords{
        get => this.terminateWords;
        set => this.terminateWords = value;
    }

    /// <summary>
    /// Constructor.
    /// </summary>
    /// <param name="categoryPath"></param>
    /// <param name="codePrefixes"></param>
    /// <param name="paramPrefixes"></param>
    /// <param name="varPrefix"></param>
    /// <param name="terminateWords"></param>
    public ParameterizedFlagSyntax(IEnumerable<string> categoryPath,
                                    IEnumerable<string> codePrefixes,
                                    IEnumerable<string> paramPrefixes,
                                    string varPrefix,
                                    IEnumerable<string>? terminateWords = null){
        this.CategoryPath = new List<string>(categoryPath);
        this.CodePrefixes = new List<string>(codePrefixes);
        this.ParamPrefixes = new List<string>(paramPrefixes);
        this.VarPrefix = varPrefix;
        // A null terminateWords becomes an empty list, which disables terminator handling in
        // ToArranged.
        this.TerminateWords = terminateWords != null ? new List<string>(terminateWords) : new List<string>();
    }

    /// <inheritdoc/>
    public string Name => SyntaxName;

    /// <inheritdoc/>
    public JsonObject ToArranged(JsonObject src){
        var str = src[ScriptKey] ?. GetValue<string>();

        if (str == null){
            return src;
        }

        // At one position, regex alternation takes the first alternative that matches. Sorting
        // longest first lets "G540" win over "G54" when both are listed.
        var sortedCodePrefixes = this.codePrefixes
                                     .OrderByDescending(
                                          s => s.Length
                                      );

        var pattern = GroupBegin
               + string.Join(
                      Alternation,
                      sortedCodePrefixes.Select(Regex.Escape)
                  )
               + GroupEnd;

        var regex = SoftNcUtil.RegexFlagPrefix + pattern;
        var match = Regex.Match(str, regex, RegexOptions.IgnoreCase);

        if (!match.Success){
            return src;
        }

        var obj = src.DeepClone() as JsonObject;

        var reader = global::Hi.Common.JsonUtil.CallJsonObjectByPath(
             obj,
             this.categoryPath
        );

        // The terminator pattern combines the escaped words, TerminateVarJoint and the escaped
        // VarPrefix in one group. It is built only when terminate words exist.
        Regex? terminateRegex = null;
        if (this.terminateWords.Count > 0){
            var terminatePattern = GroupBegin
                   + string.Join(
                          Alternation,
                          this.terminateWords.Select(Regex.Escape)
                       )
                   + TerminateVarJoint
                   + Regex.Escape(this.varPrefix)
                   + GroupEnd;

            terminateRegex = new Regex(
                 terminatePattern,
                 RegexOptions.IgnoreCase
             );
        }

        while (match.Success){
            // The captured code is the key under which its parameters are stored, so a repeated
            // code overwrites the earlier entry.
            var tag = match.Groups[1].Value;
            // moveText is everything after the code; parameters are searched only there.
            var moveStart = match.Index + match.Length;
            var moveText = str.Substring(moveStart);

            var terminator = string.Empty;

            if (terminateRegex != null){
                var terminateMatch = terminateRegex.Match(moveText);
                if (terminateMatch.Success){
                    // Text from the terminator onward is set aside so parameter grabbing stops
                    // before it, and it is appended again unchanged afterwards.
                    terminator = moveText.Substring(terminateMatch.Index);
                    moveText = moveText.Substring(0, terminateMatch.Index);
                }
            }

            // moveText is passed by ref, so it comes back with the grabbed parameters removed.
            var tagSetups = NcSyntaxUtil.GrabTagSetup(
                 ref moveText,
                 this.paramPrefixes,
                 this.varPrefix
            );

            if (tagSetups.Count > 0){
                var data = new JsonObject();
                foreach (var kvp in tagSetups){
                    // Keys are upper-cased with the invariant culture, so "x" and "X" share a key
                    // and the later value wins.
                    data[kvp.Tag.ToUpperInvariant()] = kvp.Setup;
                }

                reader[tag] = data;

                // The rebuilt script leaves out the matched code text, so the same occurrence
                // cannot be found on the next search.
                str = str.Substring(0, match.Index) + moveText + terminator;
            }
            else{
                // A code without parameters is still recorded, with an empty object.
                reader[tag] = new JsonObject();

                str = str.Substring(0, match.Index) + moveText + terminator;
            }

            // Searches the rebuilt string from its start again.
            match = Regex.Match(str, regex, RegexOptions.IgnoreCase);
        }

        SoftNcUtil.SetScript(
             obj,
             str
        );

        return obj;
    }
}
