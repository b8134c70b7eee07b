/*
 * Parses Heidenhain expression text into an NcExpr tree by recursive descent over one string with
 * a moving read position. Precedence comes from the call chain: ParseAdditive calls
 * ParseMultiplicative, which calls ParseUnary, which falls through to ParsePrimary, and
 * parentheses and argument lists re-enter ParseExpression. The rules throw FormatException, and
 * the two public entry points turn it into an error string. TryParse requires the whole input to
 * be consumed, while TryParsePrefix stops where no rule applies and reports how far it got. Each
 * parser instance is created for a single parse.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using App.Localization;
using Hi.NcParsers.EvaluationSyntaxs.Evaluation;

namespace Hi.NcParsers.EvaluationSyntaxs.Heidenhain;

/// <summary>
/// Heidenhain 表达式解析器。
/// 递归下降解析器，把表达式串解析成 NcExpr 节点树。
/// 支持 () 分组、加减乘除（含单词形式的除法）、一元正负、数值字面量、
/// 带编号的变量引用与函数调用。
/// </summary>
public sealed class HeidenhainExpressionParser
{
    /// <summary>Regex of a variable reference (Q, QL, QR, QS parameters).</summary>
    public const string VariableRegexString = @"Q[LRS]?\d+";

    /// <summary>
    /// The lookup compares ordinally against the upper-cased identifier, so only upper-case entries
    /// can ever match.
    /// </summary>
    private static readonly HashSet<string> FunctionNames = new(StringComparer.Ordinal)
    {
        StringTable.gJ(),
        StringTable.gj(),
        StringTable.gK(),
        StringTable.gk(),
        StringTable.gL(),
        StringTable.gl(),
        StringTable.gc(),
        StringTable.gM(),
        StringTable.gI(),
        StringTable.gm(),
        StringTable.gN(),
        StringTable.gn(),
        StringTable.gO(),
        StringTable.go(),
        StringTable.gP()
    };

    private readonly string _source;
    /// <summary>
    /// This is the index of the next unread character, and the rules only advance it, except for
    /// the exponent rollback in ParsePrimary.
    /// </summary>
    private int _position;

    /// <summary>
    /// 尝试解析 Heidenhain 表达式。
    /// </summary>
    /// <param name="source">表达式源代码。</param>
    /// <param name="expr">解析成功的 AST。</param>
    /// <param name="error">解析失败时的错误信息。</param>
    /// <returns>是否解析成功。</returns>
    public static bool TryParse(
        string source,
        out NcExpr expr,
        out string error)
    {
        // Blank or whitespace-only input fails before a parser is created.
        if (string.IsNullOrWhiteSpace(source))
        {
            expr = null;
            error = StringTable.GS();
            return false;
        }

        HeidenhainExpressionParser parser = new(source);
        try
        {
            NcExpr result = parser.ParseExpression();
            parser.SkipWhitespace();
            // Leftover non-whitespace text is an error. For "1+2)" parsing stops at ')' and
            // reports that character with position 3.
            if (parser._position < parser._source.Length)
            {
                expr = null;
                error = $"{StringTable.Gs()}{parser._source[parser._position]}{StringTable.GT()}{parser._position}";
                return false;
            }

            expr = result;
            error = null;
            return true;
        }
        catch (FormatException ex)
        {
            expr = null;
            error = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// 只解析串首的表达式并返回消耗的长度；表达式之后的剩余内容不视为错误。
    /// </summary>
    public static bool TryParsePrefix(
        string source,
        out NcExpr expr,
        out int consumedLength,
        out string error)
    {
        expr = null;
        consumedLength = 0;
        if (string.IsNullOrWhiteSpace(source))
        {
            error = StringTable.GS();
            return false;
        }

        HeidenhainExpressionParser parser = new(source);
        try
        {
            expr = parser.ParseExpression();
            // Trailing text is not an error here, and the length includes whitespace that the
            // operator loops skipped. For "3*4 )" consumedLength is 4.
            consumedLength = parser._position;
            error = null;
            return true;
        }
        catch (FormatException ex)
        {
            expr = null;
            error = ex.Message;
            return false;
        }
    }

    private HeidenhainExpressionParser(
        string source)
    {
        _source = source;
        _position = 0;
    }

    private NcExpr ParseExpression()
    {
        return ParseAdditive();
    }

    /// <summary>
    /// Operators are left-associative: each + or - wraps the tree built so far, so "8-3-2" becomes
    /// (8-3)-2.
    /// </summary>
    private NcExpr ParseAdditive()
    {
        NcExpr expr = ParseMultiplicative();
        while (true)
        {
            SkipWhitespace();
            if (_position >= _source.Length)
                break;

            char op = _source[_position];
            switch (op)
            {
                case '+':
                    _position++;
                    expr = new NcBinaryExpr(NcBinaryOp.Add, expr, ParseMultiplicative());
                    break;
                case '-':
                    _position++;
                    expr = new NcBinaryExpr(NcBinaryOp.Subtract, expr, ParseMultiplicative());
                    break;
                // Any other character ends this level without being consumed, leaving it for a
                // caller, such as the ')' awaited by Expect or the ',' between arguments.
                default:
                    return expr;
            }
        }

        return expr;
    }

    /// <summary>
    /// This is the same loop one level tighter, so "2+3*4" binds as 2+(3*4).
    /// </summary>
    private NcExpr ParseMultiplicative()
    {
        NcExpr expr = ParseUnary();
        while (true)
        {
            SkipWhitespace();
            if (_position >= _source.Length)
                break;

            char op = _source[_position];
            switch (op)
            {
                case '*':
                    _position++;
                    expr = new NcBinaryExpr(NcBinaryOp.Multiply, expr, ParseUnary());
                    break;
                case '/':
                    _position++;
                    expr = new NcBinaryExpr(NcBinaryOp.Divide, expr, ParseUnary());
                    break;
                default:
                    // Division may also be written as the keyword from StringTable.gG(). A failed
                    // keyword check consumes only whitespace, so the character is still there for
                    // the callers.
                    if (MatchKeyword(StringTable.gG()))
                    {
                        expr = new NcBinaryExpr(NcBinaryOp.Divide, expr, ParseUnary());
                        break;
                    }

                    return expr;
            }
        }

        return expr;
    }

    /// <summary>
    /// 一元运算。
    /// </summary>
    private NcExpr ParseUnary()
    {
        // Signs recurse, so "--5" becomes Minus(Minus(5)). Because this rule sits below
        // multiplication, "-2*3" groups as (-2)*3.
        SkipWhitespace();
        if (_position < _source.Length && _source[_position] == '+')
        {
            _position++;
            return new NcUnaryExpr(NcUnaryOp.Plus, ParseUnary());
        }

        if (_position < _source.Length && _source[_position] == '-')
        {
            _position++;
            return new NcUnaryExpr(NcUnaryOp.Minus, ParseUnary());
        }

        return ParsePrimary();
    }

    /// <summary>
    /// 基本元素：括号、数值、变量、函数。
    /// </summary>
    private NcExpr ParsePrimary()
    {
        // Reaching the end where an operand is required, as in "1+", throws here.
        SkipWhitespace();
        if (_position >= _source.Length)
            throw new FormatException(StringTable.Gy());

        char ch = _source[_position];
        switch (ch)
        {
            case '(':
                _position++;
                NcExpr expr = ParseExpression();
                Expect(')');
                return expr;
            default:
                if (char.IsLetter(ch))
                {
                    int start = _position;
                    // When the input starts with the CachedText332 text, ignoring case, and a
                    // digit follows it, the position skips that text before the letter run
                    // continues. Otherwise the name is the whole run of letters.
                    string q = StringTable.CachedText332();
                    if (string.Compare(_source, start, q, 0, q.Length, StringComparison.OrdinalIgnoreCase) == 0
                        && start + q.Length < _source.Length && char.IsDigit(_source[start + q.Length]))
                        _position += q.Length;
                    while (_position < _source.Length && char.IsLetter(_source[_position]))
                    {
                        _position++;
                    }

                    string name = _source.Substring(start, _position - start);
                    // Upper-casing makes both variable names and function lookup case-insensitive.
                    string normalized = name.ToUpperInvariant();
                    bool isIndexedVariable = normalized == StringTable.CachedText332()
                        || normalized == StringTable.gg()
                        || normalized == StringTable.gH()
                        || normalized == StringTable.gh();
                    // A variable needs a digit directly after its name. The digits are appended
                    // exactly as written, leading zeros included.
                    if (isIndexedVariable && _position < _source.Length && char.IsDigit(_source[_position]))
                    {
                        int indexStart = _position;
                        while (_position < _source.Length && char.IsDigit(_source[_position]))
                        {
                            _position++;
                        }

                        return new NcVariableExpr(normalized + _source.Substring(indexStart, _position - indexStart));
                    }

                    if (FunctionNames.Contains(normalized))
                    {
                        // The name from StringTable.gI() is stored in the tree as the one from
                        // StringTable.gD(). Other function names pass through upper-cased.
                        string functionName = normalized == StringTable.gI() ? StringTable.gD() : normalized;
                        SkipWhitespace();
                        if (_position < _source.Length && _source[_position] == '(')
                        {
                            _position++;
                            // Arguments are full comma-separated expressions, so "f(1+2, 3)" has
                            // two. An empty "()" fails because the first argument is always
                            // parsed.
                            List<NcExpr> args = new()
                            {
                                ParseExpression()
                            };
                            while (true)
                            {
                                SkipWhitespace();
                                if (_position >= _source.Length || _source[_position] != ',')
                                    break;

                                _position++;
                                args.Add(ParseExpression());
                            }

                            Expect(')');
                            return new NcFunctionExpr(functionName, args);
                        }

                        // Without parentheses the function takes one unary operand, so "name 2*3"
                        // applies the function to 2, and the product is formed afterwards by
                        // ParseMultiplicative.
                        return new NcFunctionExpr(functionName, [ParseUnary()]);
                    }

                    // A letter run that is neither an indexed variable nor a known function is an
                    // error, reported with its start position.
                    throw new FormatException($"{StringTable.gi()}{name}{StringTable.GT()}{start}");
                }

                if (char.IsDigit(ch) || ch == '.')
                {
                    int start = _position;
                    // Digits and dots are gathered loosely and validated later, so "1.2.3" is
                    // collected whole and then rejected by double.TryParse.
                    while (_position < _source.Length && (char.IsDigit(_source[_position]) || _source[_position] == '.'))
                    {
                        _position++;
                    }

                    // An exponent is taken only when digits follow the optional sign. For "2e" or
                    // "2e+" the position returns to the 'e', which is left for the caller.
                    if (_position < _source.Length && (_source[_position] == 'e' || _source[_position] == 'E'))
                    {
                        int expStart = _position;
                        _position++;
                        if (_position < _source.Length && (_source[_position] == '+' || _source[_position] == '-'))
                        {
                            _position++;
                        }

                        if (_position < _source.Length && char.IsDigit(_source[_position]))
                        {
                            while (_position < _source.Length && char.IsDigit(_source[_position]))
                            {
                                _position++;
                            }
                        }
                        else
                        {
                            _position = expStart;
                        }
                    }

                    string token = _source.Substring(start, _position - start);
                    // With NumberStyles.Float and the invariant culture, ".5" gives 0.5, while "."
                    // alone fails.
                    if (!double.TryParse(token, NumberStyles.Float, CultureInfo.InvariantCulture, out double value))
                    {
                        throw new FormatException($"{StringTable.gA()}{token}{StringTable.GT()}{start}");
                    }

                    return new NcLiteralExpr(value);
                }

                // Any other character where an operand is expected, such as ')' or ',', is
                // reported with its position.
                throw new FormatException($"{StringTable.Gs()}{ch}{StringTable.GT()}{_position}");
        }
    }

    /// <summary>
    /// 匹配单词 token（不区分大小写，其后不能紧跟字母、数字或下划线）。
    /// </summary>
    private bool MatchKeyword(string text)
    {
        // Each input character is upper-cased before comparing, so the keyword text must itself be
        // upper case to match.
        SkipWhitespace();
        if (_position + text.Length > _source.Length)
            return false;

        for (int i = 0; i < text.Length; i++)
        {
            if (char.ToUpperInvariant(_source[_position + i]) != text[i])
                return false;
        }

        int end = _position + text.Length;
        if (end < _source.Length)
        {
            // A following letter, digit or underscore rejects the match, so a longer word or name
            // that begins with the keyword is not split.
            if (char.IsLetterOrDigit(_source[end]) || _source[end] == '_')
            {
                return false;
            }
        }

        // Only a full match consumes the keyword. Whitespace skipped earlier stays consumed in
        // either case.
        _position = end;
        return true;
    }

    private void Expect(char expected)
    {
        SkipWhitespace();
        // This throws with the expected character and the current position, whether at the end of
        // input or at a different character.
        if (_position >= _source.Length || _source[_position] != expected)
            throw new FormatException($"{StringTable.gd()}{expected}{StringTable.GT()}{_position}");
        _position++;
    }

    private void SkipWhitespace()
    {
        // char.IsWhiteSpace also covers tabs and line breaks, so expressions may span lines.
        while (_position < _source.Length && char.IsWhiteSpace(_source[_position]))
        {
            _position++;
        }
    }
}
