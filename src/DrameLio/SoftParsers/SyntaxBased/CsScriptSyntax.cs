/*
 * Moves script header markers out of a setup string. The markers are ";@" for begin and ";#" for
 * end, each followed by whatever RegexScript matches. ToArranged acts only when the entry has a
 * script string and a setup node under ScriptCategory. Grab strips the marker text from a copy of
 * that setup and returns what follows each marker. The stripped setup and the found begin/end
 * values are written into a deep clone under ScriptCategory and ScriptHd, so src itself is never
 * modified. When nothing is found, src is returned unchanged.
 */
using System;
using System.Linq;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using DrameLio.SoftParsers.Syntaxs;

namespace DrameLio.SoftParsers.SyntaxBased;
/// <summary>
/// CS script syntax. 
/// </summary>
public partial class CsScriptSyntax : INcSyntax{
    static readonly Regex BEGIN_REGEX = new Regex(Regex.Escape(ScriptHdBegin) + CsScriptSyntax.RegexScript);

    static readonly Regex END_REGEX = new Regex(Regex.Escape(ScriptHdEnd) + CsScriptSyntax.RegexScript);

    static Regex BeginRegex => BEGIN_REGEX;

    static Regex EndRegex => END_REGEX;

    const string ScriptHdBegin = ";@";
    const string ScriptHdEnd = ";#";

    /// <summary>
    /// Script name.
    /// </summary>
    public string Name => SyntaxName;

    /// <summary>
    /// Grabs the Cs Script.
    /// </summary>
    /// <param name="text"></param>
    /// <param name="begin"></param>
    /// <param name="end"></param>
    static bool Grab(ref string text, out string begin, out string end){
        var flag = false;
            
        begin = null;
        end = null;

        // Both markers contain ';', so text without one cannot match; this returns false with both
        // out values left null.
        if (text == null || text.IndexOf(";") == -1){
            return flag = false;
        }

        // A failed Match has an empty Value, which the whitespace checks below treat as "not
        // found".
        var beginValue = BeginRegex.Match(text)?.Value;
        var endValue = EndRegex.Match(text)?.Value;

        if (string.IsNullOrWhiteSpace(beginValue)){
            begin = null;
        }
        else{
            flag = true;
            // Replace removes every occurrence of the matched text. Substring skips the two marker
            // characters, so a begin match ";@abc" yields "abc".
            text = text.Replace(beginValue, string.Empty);
            begin = beginValue.Substring(ScriptHdBegin.Count());
        }

        if (string.IsNullOrWhiteSpace(endValue)){
            end = null;
        }
        else{
            flag = true;
            // endValue was matched on the text as it was before the begin marker was removed.
            text = text.Replace(endValue, string.Empty);
            end = endValue.Substring(ScriptHdEnd.Count());
        }

        return flag;
    }

    /// <inheritdoc/>
    public JsonObject ToArranged(JsonObject src){
        if (src[ScriptKey]?.GetValue<string>() == null){
            return src;
        }

        if (src[ScriptCategory]?[ScriptSetup] is { } setupNode){
            var setup = setupNode.GetValue<string>();

            // setup is passed by ref, so the marker-free text comes back in it.
            if (Grab(ref setup, out var begin, out var end)){
                var res = src.DeepClone() as JsonObject;
                res[ScriptCategory][ScriptSetup] = setup;

                if (begin != null){
                    // Only markers that were found are written, so an existing begin or end value
                    // in the clone is kept when that marker is absent.
                    res[ScriptHd][ScriptBegin] = begin;
                }

                if (end != null){
                    res[ScriptHd][ScriptEnd] = end;
                }

                return res;
            }
        }

        return src;
    }
}
