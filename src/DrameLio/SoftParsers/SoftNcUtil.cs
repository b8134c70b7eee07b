/*
 * Reads and strips tagged tokens from an NC block's text with case-insensitive regular
 * expressions. Flag methods test for a tag or remove its first match, and the ref GrabDouble
 * removes a tag with its number and returns the value. The enumerable GrabDouble lists every
 * tag-number pair without changing the text. ArrangeBlock writes the cleaned block text back into
 * a JsonObject.
 */
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Hi.Common;

namespace DrameLio.SoftParsers;

public static class SoftNcUtil
{
    internal static void ArrangeBlock(this JsonObject jObj)
    {
        string? block = jObj[IJsonDisplayAble.jNameBlock]?.GetValue<string>();
        jObj.ArrangeBlock(block);
    }
    internal static void ArrangeBlock(this JsonObject jObj, string? block)
    {
        // A block that ends up null or empty after whitespace lines are removed deletes the key
        // instead of being stored.
        block = block?.RemoveWhiteSpaceLines();
        if (string.IsNullOrEmpty(block))
        {
            jObj.Remove(IJsonDisplayAble.jNameBlock);
        }
        else
        {
            jObj[IJsonDisplayAble.jNameBlock] = block;
        }
    }
    /// <summary>
    /// Lookbehind shared by every pattern here: the tag must directly follow one of '&lt;', ',',
    /// ';', '^' or whitespace, with no semicolon earlier than that character; the flag patterns add
    /// a lookahead allowing no semicolon after the match.
    /// </summary>
    public static string RegexFlagPrefix => @"(?<=^[^;;]*[<,;^\s])";

    public static bool GrabFlag(ref string text,string regexTag)
    {
        // regexTag is inserted unescaped, so it acts as a pattern, whereas GrabFlags and
        // HasAnyFlag escape their tags and match them literally; only the first match is removed.
        var match = Regex.Match(text, RegexFlagPrefix + regexTag + @"(?=[^;]*$)", RegexOptions.IgnoreCase);
        if (match.Success)
        {
            text = text.Remove(match.Index, match.Length);
            return true;
        }
        return false;
    }
    public static bool GrabFlags(ref string text, IEnumerable<string> tags)
    {
        string joinedTag = "(?:" + string.Join("|", tags.Select(Regex.Escape)) + ")";
        var match = Regex.Match(text, RegexFlagPrefix + joinedTag + @"(?=[^;]*$)", RegexOptions.IgnoreCase);
        if (match.Success)
        {
            text = text.Remove(match.Index, match.Length);
            return true;
        }
        return false;
    }
    public static bool HasAnyFlag(string text, string flag)
        => HasAnyFlag(text, [flag]);
    public static bool HasAnyFlag(string text, IEnumerable<string> flags)
    {
        string joinedTag = "(?:" + string.Join("|", flags.Select(Regex.Escape)) + ")";
        var match = Regex.Match(text, RegexFlagPrefix + joinedTag + @"(?=[^;]*$)", RegexOptions.IgnoreCase);
        return match.Success;
    }

    public static double GrabDouble(ref string text, string tag, bool enableIntegerShrink)
    {
        var match = Regex.Match(text, RegexFlagPrefix + tag + @"(?>[-+_年]?[0-9]+[.]?(?>E[-+_年]?[0-9]+)?)", RegexOptions.IgnoreCase);
        if (match.Success)
        {
            double result = double.Parse(match.Value.Replace(tag, "", StringComparison.OrdinalIgnoreCase));
            // Without a decimal point the value is scaled by 0.001, so X100 gives 0.1 while X100.
            // gives 100; no match returns NaN and leaves text unchanged.
            if (enableIntegerShrink && match.Value.IndexOf('.') == -1)
            {
                result *= 0.001;
            }
            text = text.Remove(match.Index, match.Length);
            return result;
        }
        return double.NaN;
    }

    internal static IEnumerable<(string tag, double value, string raw)> GrabDouble(string text)
        => GrabDouble(text, ["X", "Y", "Z"]);
    internal static IEnumerable<(string tag, double value, string raw)> GrabDouble(string text,IEnumerable<string> tags)
    {
        string joinedTag = string.Join("|", tags.Select(Regex.Escape));
        // The tag is upper-cased, the value is parsed from the number group alone, and raw keeps
        // the whole matched text including the tag.
        var matches = Regex.Matches(text, RegexFlagPrefix + @"(?<tag>"+joinedTag+@")(?<number>(?<sign>[-+_年]?)(?>[0-9]+[.]?(?>E[-+_年]?[0-9]+)?))(?=[^;]*$)", RegexOptions.IgnoreCase);
        var tagGroup = "tag";
        var numGroup = "number";
        foreach (Match match in matches)
        {
            var tag = match.Groups[tagGroup].Value.ToUpper();
            var value = double.Parse(match.Groups[numGroup].Value);
            yield return (tag, value, match.Value);
        }
    }
}
