/*
 * Provides small static parsing helpers for motion code text. It detects R-variable references in
 * two ways: a fast check for R followed by digits, and a regex check that also returns an
 * upper-cased suffix. It also maps numeric codes to display names and decides whether a token is a
 * plain identifier. IsPlainIdentifier reuses TryParseRCode to exclude R variables, and the
 * compiled regex is the only shared state.
 */
namespace App.Motion;

using App.Localization;
using System;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;

/// <summary>
/// 代码解析用的小工具：
///   1. R 变量检测与解析；
///   2. 按编号取代码名称文本；
///   3. 普通标识符判定。
/// </summary>
internal static class CodeParsing
{
    /// <summary>
    /// The regex is compiled once and shared by all callers, and its pattern text comes from
    /// StringTable.gf(). TryParseCodeWithSuffix reads group 1 as the digits and group 2 as the
    /// suffix.
    /// </summary>
    private static readonly Regex RReferencePattern = new(
        StringTable.gf(),
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// 快速判断是否是简单 R 变量。不做括号匹配，只判 R[0-9]+ 格式。
    /// 用于热路径快速排除非 R 变量。
    /// </summary>
    public static bool TryParseRCode(string text, out int index)
    {
        index = 0;
        if (string.IsNullOrEmpty(text) || text.Length < 2
            || (text[0] != 'R' && text[0] != 'r'))
            return false;
        // NumberStyles.None rejects signs, spaces and separators, so "R12" gives 12 while "R-1",
        // "R 1" and "R1.5" fail, as do digit runs too large for int.
        return int.TryParse(
            text.AsSpan(1),
            NumberStyles.None,
            CultureInfo.InvariantCulture,
            out index);
    }

    /// <summary>
    /// 用正则检测表达式是否为 R 变量引用。
    /// 返回第一组解析出的索引值和第二组（转为大写）的后缀。
    /// </summary>
    public static bool TryParseCodeWithSuffix(string text, out int index, out string suffix)
    {
        index = 0;
        suffix = null;
        if (string.IsNullOrEmpty(text)) return false;
        Match match = RReferencePattern.Match(text);
        if (!match.Success) return false;
        // The regex can match while this still fails, for example when group 1 holds a value that
        // overflows int.
        if (!int.TryParse(match.Groups[1].Value, NumberStyles.None, CultureInfo.InvariantCulture, out index))
            return false;
        // An empty second group gives an empty string here, not null.
        suffix = match.Groups[2].Value.ToUpperInvariant();
        return true;
    }

    /// <summary>
    /// 按编号取代码名称：0–4 为固定文本，5–99 为前缀加 (500 + 编号)，其余返回 null。
    /// </summary>
    public static string GetCodeName(int code)
    {
        // For example, code 7 yields the CachedText314 prefix followed by "507", while negative
        // codes and codes above 99 give null.
        return code switch
        {
            0 => StringTable.gF(),
            1 => StringTable.CachedText317(),
            2 => StringTable.Gh(),
            3 => StringTable.GI(),
            4 => StringTable.Gi(),
            var n when n >= 5 && n <= 99 =>
                StringTable.CachedText314() + (500 + n)
                    .ToString(),
            _ => null
        };
    }

    /// <summary>
    /// 普通标识符判定：ASCII 字母/下划线起首，不含 '['，且不是简单 R 变量。
    /// </summary>
    public static bool IsPlainIdentifier(string text)
    {
        if (string.IsNullOrEmpty(text)) return false;
        if (text[0] != '_' && !char.IsLetter(text[0])) return false;
        // Any '[' anywhere rejects the text. Because TryParseRCode accepts only R followed by
        // digits, "R5" is excluded while "R5x" and "Rate" still count as identifiers.
        if (text.Contains('[')) return false;
        // R 变量不算普通标识符
        return !TryParseRCode(text, out _);
    }
}
