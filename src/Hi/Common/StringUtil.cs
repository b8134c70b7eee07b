using System.Text.RegularExpressions;

namespace Hi.Common;

/// <summary>
/// String helpers.
/// </summary>
public static class StringUtil
{
    /// <summary>A signed decimal number, with optional fraction and exponent.</summary>
    public static Regex RexNumber { get; } = new(@"[-+]?(\d+\.?\d*|\.\d+)([eE][-+]?\d+)?", RegexOptions.Compiled);

    /// <summary>The text without its lines that hold only white space.</summary>
    public static string RemoveWhiteSpaceLines(this string src)
        => string.Join("\n", src.Split('\n').Select(l => l.TrimEnd('\r')).Where(l => !string.IsNullOrWhiteSpace(l)));
}
