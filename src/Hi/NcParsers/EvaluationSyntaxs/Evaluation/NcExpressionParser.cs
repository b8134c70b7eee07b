/*
 * Turns an ISO macro expression string into an NcExpr tree by recursive descent, using one cursor
 * over the text. TryParse builds a parser, starts at the lowest-precedence level and then requires
 * that only spaces remain. Each level calls the next tighter one, down to ParsePrimary, which
 * recurses back into ParseOr for brackets, indirect variables and function arguments. Failures
 * inside the descent are thrown as FormatException, and only that exception type is turned into a
 * false result carrying the message.
 */
using System.Collections.Generic;
using System.Globalization;

namespace Hi.NcParsers.EvaluationSyntaxs.Evaluation;

/// <summary>
/// Parser of ISO (Fanuc macro) expressions into <see cref="NcExpr"/> trees, by recursive descent:
/// OR/XOR, AND, the comparisons EQ NE GT GE LT LE, + -, * / MOD, unary + -, brackets [ ],
/// variables #n and #[expr], functions NAME[arg, ...] (ATAN[a]/[b] takes two arguments; FIX and FUP
/// are TRUNC and CEIL) and numbers (10. and .5 included). Words are case-insensitive.
/// </summary>
public sealed class NcExpressionParser
{
    /// <summary>Regex of a direct variable reference (#100).</summary>
    public const string VariableRegexString = @"#\d+";

    private readonly string _s;
    /// <summary>
    /// This is the cursor into _s. Every Take and Peek helper skips whitespace first and advances
    /// the cursor only on a match.
    /// </summary>
    private int _p;

    private NcExpressionParser(string source) { _s = source; }

    /// <summary>Parses the whole source as one expression.</summary>
    public static bool TryParse(string source, out NcExpr? expr, out string? error)
    {
        expr = null;
        if (string.IsNullOrWhiteSpace(source)) { error = "Empty expression."; return false; }
        var parser = new NcExpressionParser(source);
        try
        {
            var parsed = parser.ParseOr();
            parser.SkipSpaces();
            // Rejects trailing text: for "1 2" the parser takes the literal 1, stops at '2' and
            // reports "Unexpected '2' at 2.".
            if (parser._p < source.Length) { error = $"Unexpected '{source[parser._p]}' at {parser._p}."; return false; }
            expr = parsed;
            error = null;
            return true;
        }
        catch (FormatException ex)
        {
            error = ex.Message;
            return false;
        }
    }

    private NcExpr ParseOr()
    {
        var left = ParseAnd();
        while (true)
        {
            if (TakeWord("OR")) left = new NcBinaryExpr(NcBinaryOp.Or, left, ParseAnd());
            else if (TakeWord("XOR")) left = new NcBinaryExpr(NcBinaryOp.Xor, left, ParseAnd());
            else return left;
        }
    }

    private NcExpr ParseAnd()
    {
        var left = ParseCompare();
        while (TakeWord("AND")) left = new NcBinaryExpr(NcBinaryOp.And, left, ParseCompare());
        return left;
    }

    private static readonly (string Word, NcBinaryOp Op)[] Comparisons =
        [("EQ", NcBinaryOp.Eq), ("NE", NcBinaryOp.Ne), ("GT", NcBinaryOp.Gt), ("GE", NcBinaryOp.Ge), ("LT", NcBinaryOp.Lt), ("LE", NcBinaryOp.Le)];

    private NcExpr ParseCompare()
    {
        var left = ParseAdd();
        // Only one comparison is taken, so "1 EQ 2 EQ 3" leaves "EQ 3" unread and TryParse fails
        // at the second EQ.
        foreach (var (word, op) in Comparisons)
            if (TakeWord(word)) return new NcBinaryExpr(op, left, ParseAdd());
        return left;
    }

    private NcExpr ParseAdd()
    {
        var left = ParseMul();
        // The loop builds left-associative trees: "8 - 2 - 1" becomes (8 - 2) - 1, which is 5.
        while (true)
        {
            if (TakeChar('+')) left = new NcBinaryExpr(NcBinaryOp.Add, left, ParseMul());
            else if (TakeChar('-')) left = new NcBinaryExpr(NcBinaryOp.Subtract, left, ParseMul());
            else return left;
        }
    }

    private NcExpr ParseMul()
    {
        var left = ParseUnary();
        while (true)
        {
            if (TakeChar('*')) left = new NcBinaryExpr(NcBinaryOp.Multiply, left, ParseUnary());
            else if (TakeChar('/')) left = new NcBinaryExpr(NcBinaryOp.Divide, left, ParseUnary());
            else if (TakeWord("MOD")) left = new NcBinaryExpr(NcBinaryOp.Mod, left, ParseUnary());
            else return left;
        }
    }

    private NcExpr ParseUnary()
    {
        // Unary signs bind tighter than * and / and recurse, so "--3" is Minus(Minus(3)) and
        // "-2*3" is Minus(2) multiplied by 3.
        if (TakeChar('-')) return new NcUnaryExpr(NcUnaryOp.Minus, ParseUnary());
        if (TakeChar('+')) return new NcUnaryExpr(NcUnaryOp.Plus, ParseUnary());
        return ParsePrimary();
    }

    private NcExpr ParsePrimary()
    {
        SkipSpaces();
        if (_p >= _s.Length) throw new FormatException("Unexpected end of expression.");
        char c = _s[_p];
        if (c == '[')
        {
            _p++;
            var inner = ParseOr();
            Expect(']');
            return inner;
        }
        if (c == '#')
        {
            _p++;
            SkipSpaces();
            if (TakeChar('[')) { var index = ParseOr(); Expect(']'); return new NcIndirectVariableExpr("#", index); }
            int start = _p;
            while (_p < _s.Length && char.IsDigit(_s[_p])) _p++;
            if (_p == start) throw new FormatException($"Variable number expected at {start}.");
            return new NcVariableExpr("#" + _s[start.._p]);
        }
        if (char.IsDigit(c) || c == '.')
        {
            int start = _p;
            while (_p < _s.Length && (char.IsDigit(_s[_p]) || _s[_p] == '.')) _p++;
            if (!double.TryParse(_s[start.._p], NumberStyles.Float, CultureInfo.InvariantCulture, out double v))
                throw new FormatException($"Invalid number '{_s[start.._p]}'.");
            return new NcLiteralExpr(v);
        }
        if (char.IsLetter(c))
        {
            int start = _p;
            while (_p < _s.Length && char.IsLetter(_s[_p])) _p++;
            string name = _s[start.._p].ToUpperInvariant();
            Expect('[');
            var args = new List<NcExpr> { ParseOr() };
            while (TakeChar(',')) args.Add(ParseOr());
            Expect(']');
            // For ATAN[a]/[b], the '/' is consumed only when a '[' follows it. Otherwise the
            // cursor is restored, so "ATAN[1]/2" stays a division of ATAN[1] by 2.
            if (name == "ATAN" && args.Count == 1 && PeekChar('/'))
            {
                int save = _p;
                _p++;
                SkipSpaces();
                if (TakeChar('[')) { args.Add(ParseOr()); Expect(']'); }
                else _p = save;
            }
            // The alias is applied only after the arguments are parsed, so FIX and FUP take their
            // arguments like any other function.
            name = name switch { "FIX" => "TRUNC", "FUP" => "CEIL", _ => name };
            return new NcFunctionExpr(name, args);
        }
        throw new FormatException($"Unexpected '{c}' at {_p}.");
    }

    private void SkipSpaces() { while (_p < _s.Length && char.IsWhiteSpace(_s[_p])) _p++; }

    private bool PeekChar(char c) { SkipSpaces(); return _p < _s.Length && _s[_p] == c; }

    private bool TakeChar(char c)
    {
        if (!PeekChar(c)) return false;
        _p++;
        return true;
    }

    private void Expect(char c)
    {
        if (!TakeChar(c)) throw new FormatException($"'{c}' expected at {_p}.");
    }

    private bool TakeWord(string word)
    {
        SkipSpaces();
        if (string.Compare(_s, _p, word, 0, word.Length, StringComparison.OrdinalIgnoreCase) != 0) return false;
        int end = _p + word.Length;
        // A match followed by a letter is rejected, so the GT entry does not take the start of
        // "GTX". A digit or '#' may follow directly, as in "#1 OR#2".
        if (end < _s.Length && char.IsLetter(_s[end])) return false;
        _p = end;
        return true;
    }
}
