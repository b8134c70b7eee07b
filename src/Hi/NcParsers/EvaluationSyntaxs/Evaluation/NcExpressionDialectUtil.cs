/*
 * Routes expression parsing, prefix parsing and variable-reference detection to the Fanuc, Siemens
 * or Heidenhain implementation chosen by an NcExpressionDialect value. The three regexes are
 * compiled once and shared by every call. An unknown dialect fails TryParse with a message naming
 * it, gets no prefix parser, never counts a key as a variable and falls back to the Fanuc regex.
 */
using System.Text.RegularExpressions;
using Hi.Common;
using Hi.NcParsers.EvaluationSyntaxs.Heidenhain;
using Hi.NcParsers.EvaluationSyntaxs.Siemens;
using Hi.NcParsers.Syntaxs;
using static Hi.NcParsers.EvaluationSyntaxs.Evaluation.NcExpressionParser;

namespace Hi.NcParsers.EvaluationSyntaxs.Evaluation;

/// <summary>
/// NcExpressionDialect に応じた式パーサ / 変数参照判定の振り分けヘルパー。
/// </summary>
public static class NcExpressionDialectUtil
{
    /// <summary>
    /// Matches either the parameter-macro pattern or a variable pattern that must sit at the start
    /// of input or after a character other than a letter, digit, '_', '$' or ']', so a match is not
    /// taken from the middle of a word.
    /// </summary>
    private static readonly Regex FanucRegex = new(FormatUtil.f(@"{0}|(((?<=^|[^A-Za-z0-9_$\]])){1})", VariableOrParameterMacroString.P1, VariableRegexString), RegexOptions.Compiled | RegexOptions.CultureInvariant);
    private static readonly Regex SiemensRegex = new(SiemensExpressionParser.VariableRegexString, RegexOptions.Compiled | RegexOptions.CultureInvariant);
    private static readonly Regex HeidenhainRegex = new(HeidenhainExpressionParser.VariableRegexString, RegexOptions.Compiled | RegexOptions.CultureInvariant);

    public static bool TryParse(NcExpressionDialect dialect, string source, out NcExpr? expr, out string? error)
    {
        switch (dialect)
        {
            case NcExpressionDialect.Fanuc:
                return NcExpressionParser.TryParse(source, out expr, out error);
            case NcExpressionDialect.Siemens:
                return SiemensExpressionParser.TryParse(source, out expr, out error);
            case NcExpressionDialect.Heidenhain:
                return HeidenhainExpressionParser.TryParse(source, out expr, out error);
            default:
                expr = null;
                error = $"Unknown NcExpressionDialect '{dialect}'.";
                return false;
        }
    }

    /// <summary>
    /// consumedLength is zeroed first so Fanuc and unknown dialects report false with 0; for
    /// Siemens and Heidenhain the parsed expression and error are discarded and only the consumed
    /// length is kept.
    /// </summary>
    public static bool TryParsePrefix(NcExpressionDialect dialect, string source, out int consumedLength)
    {
        consumedLength = 0;
        switch (dialect)
        {
            case NcExpressionDialect.Siemens:
                return SiemensExpressionParser.TryParsePrefix(source, out _, out consumedLength, out _);
            case NcExpressionDialect.Heidenhain:
                return HeidenhainExpressionParser.TryParsePrefix(source, out _, out consumedLength, out _);
            default:
                return false;
        }
    }

    public static ExpressionPrefixParser? MakePrefixParser(NcExpressionDialect dialect)
    {
        switch (dialect)
        {
            case NcExpressionDialect.Siemens:
            case NcExpressionDialect.Heidenhain:
                // The lambda captures dialect, so the delegate keeps calling TryParsePrefix for
                // that dialect; Fanuc and other dialects get null instead.
                return new ExpressionPrefixParser((string source, out int consumedLength) => TryParsePrefix(dialect, source, out consumedLength));
        }
        return null;
    }

    /// <summary>指定方言の単独変数参照キー判定。</summary>
    public static bool IsVariableKey(NcExpressionDialect dialect, string? key)
    {
        if (string.IsNullOrEmpty(key)) return false;
        // Only the first character decides for Fanuc and Siemens, so '#12' is a Fanuc key while
        // '$AA_IM', '_X' or 'R1' are Siemens keys; Heidenhain compares the start of the key to a
        // string-table text, ignoring case.
        return dialect switch
        {
            NcExpressionDialect.Fanuc => key[0] == '#',
            NcExpressionDialect.Siemens => key[0] == '$' || key[0] == '_' || char.IsLetter(key[0]),
            NcExpressionDialect.Heidenhain => key.StartsWith(App.Localization.StringTable.CachedText332(), StringComparison.OrdinalIgnoreCase),
            _ => false,
        };
    }

    /// <summary>指定方言の変数参照正規表現。</summary>
    public static Regex VariableRefRegex(NcExpressionDialect dialect) =>
        dialect switch
        {
            NcExpressionDialect.Siemens => SiemensRegex,
            NcExpressionDialect.Heidenhain => HeidenhainRegex,
            _ => FanucRegex,
        };
}
