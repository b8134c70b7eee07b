/*
 * Turns Siemens NC expression text into an NcExpr tree by recursive descent over one string with a
 * moving cursor. Each precedence level is a method that parses the next tighter level and then
 * loops over its own operators, building left-associative NcBinaryExpr nodes. OR and XOR bind
 * loosest, then AND, then comparisons, then + and -, then *, / and MOD, then unary signs and
 * primaries. Errors travel up as FormatException from any depth, and the two static entry points
 * turn them into the error out-parameter. TryParse requires the whole input to be consumed, while
 * TryParsePrefix reports how far parsing got.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Text;

using Hi.NcParsers.EvaluationSyntaxs.Evaluation;

namespace Hi.NcParsers.EvaluationSyntaxs.Siemens;

/// <summary>
/// SIEMENS 計算式語法解析器。
/// 將 Siemens NC 計算式文字轉換為內部表達式樹；
/// 採遞迴下降解析。
///
/// 語法：<br/>
/// - 邏輯：<c>OR XOR</c>、<c>AND</c>（不分大小寫，須在字界處結束）<br/>
/// - 比較：六種比較運算子<br/>
/// - 四則：<c>+ - * /</c>、<c>MOD</c>，以及單項 <c>+ -</c><br/>
/// - 括號：<c>( )</c><br/>
/// - 變數：<c>$</c> 開頭之名稱、字母或底線開頭之名稱、<c>R</c> 加數字，皆可接 <c>[...]</c> 索引<br/>
/// - 函式呼叫：名稱後接 <c>(</c> 引數 <c>,</c> ... <c>)</c><br/>
/// - 數值常數：由數字、小數點、科學記號組成。
/// </summary>
public sealed class SiemensExpressionParser
{
  /// <summary>Regex of a variable reference (named identifiers and R parameters).</summary>
  public const string VariableRegexString = @"\$\w+(?:\[[^\]=]*\])?|_\w+|[A-Za-z]\w*_\w*|[A-Za-z]\d+";

  #region 靜態入口

  /// <summary>
  /// 解析整個輸入字串，須整個輸入組成一項完整計算式。
  /// </summary>
  public static bool TryParse(string source, out NcExpr? expr, out string? error)
  {
    // Null, empty or whitespace-only input fails before any parsing and gives the empty-expression
    // message.
    if (string.IsNullOrWhiteSpace(source))
    {
      expr = null;
      error = Res.EmptyNcExpressionError;
      return false;
    }

    // Each call gets its own parser, so cursor state is never shared between calls.
    SiemensExpressionParser parser = new SiemensExpressionParser(source);
    try
    {
      NcExpr parsed = parser.ParseExpression();
      // Trailing whitespace is allowed. Anything else left over, such as the ")" in "1+2)", is
      // reported with that character and its index.
      parser.SkipWhitespaceOnly();
      if (parser._position < parser._source.Length)
      {
        expr = null;
        error = string.Format(
          Res.InvalidCharacterInExpressionError,
          parser._source[parser._position],
          parser._position);
        return false;
      }

      expr = parsed;
      error = null;
      return true;
    }
    catch (FormatException ex)
    {
      // Any FormatException thrown during parsing ends up here. Other exception types are not
      // caught.
      expr = null;
      error = ex.Message;
      return false;
    }
  }

  /// <summary>
  /// 解析輸入字串開頭的一項計算式，並傳回已消費的長度；其後的內容不檢查。
  /// </summary>
  public static bool TryParsePrefix(
    string source,
    out NcExpr? expr,
    out int consumedLength,
    out string? error)
  {
    // The outputs are reset first, so every failure path leaves null and 0.
    expr = null;
    consumedLength = 0;

    if (string.IsNullOrWhiteSpace(source))
    {
      error = Res.EmptyNcExpressionError;
      return false;
    }

    SiemensExpressionParser parser = new SiemensExpressionParser(source);
    try
    {
      expr = parser.ParseExpression();
      // The length includes whitespace skipped while looking for another operator. For "R1 + 2
      // ABC" it is 7, the index of 'A'. The rest is not checked, so "1)" also succeeds, with
      // length 1.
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

  #endregion 靜態入口

  #region 內部構造

  private readonly string _source;
  /// <summary>
  /// This is the index of the next unread character. Match and TryMatchLiteral move it past
  /// whitespace even when no token matches.
  /// </summary>
  private int _position;

  private SiemensExpressionParser(string source)
  {
    _source = source;
    _position = 0;
  }

  #endregion 內部構造

  #region 解析演算

  /// <summary>計算式入口。</summary>
  private NcExpr ParseExpression() => ParseLogicOr();

  /// <summary>處置 OR、XOR 運算，最低優先。</summary>
  private NcExpr ParseLogicOr()
  {
    // "a OR b XOR c" becomes Xor(Or(a, b), c).
    NcExpr left = ParseLogicAnd();
    while (true)
    {
      if (Match(NcStdNameKeyWords.SiemensKeywordOr))
      {
        left = new NcBinaryExpr(NcBinaryOp.Or, left, ParseLogicAnd());
      }
      else if (Match(NcStdNameKeyWords.SiemensKeywordXor))
      {
        left = new NcBinaryExpr(NcBinaryOp.Xor, left, ParseLogicAnd());
      }
      else break;
    }

    return left;
  }

  /// <summary>處置 AND 運算。</summary>
  private NcExpr ParseLogicAnd()
  {
    // Because AND is parsed beneath OR, "a OR b AND c" becomes Or(a, And(b, c)).
    NcExpr left = ParseEquality();
    while (Match(NcStdNameKeyWords.SiemensKeywordAnd))
    {
      left = new NcBinaryExpr(NcBinaryOp.And, left, ParseEquality());
    }

    return left;
  }

  /// <summary>處置比較運算。</summary>
  private NcExpr ParseEquality()
  {
    // Comparisons chain left to right, so "a<b<c" becomes Lt(Lt(a, b), c).
    NcExpr left = ParseAdditive();
    while (true)
    {
      if (TryMatchLiteral(NcStdNameKeyWords.SiemensComparisonEqual))
      {
        left = new NcBinaryExpr(NcBinaryOp.Eq, left, ParseAdditive());
      }
      else if (TryMatchLiteral(NcStdNameKeyWords.SiemensComparisonNotEqual))
      {
        left = new NcBinaryExpr(NcBinaryOp.Ne, left, ParseAdditive());
      }
      else if (TryMatchLiteral(NcStdNameKeyWords.SiemensComparisonGreaterEqual))
      {
        left = new NcBinaryExpr(NcBinaryOp.Ge, left, ParseAdditive());
      }
      else if (TryMatchLiteral(NcStdNameKeyWords.SiemensComparisonLessEqual))
      {
        left = new NcBinaryExpr(NcBinaryOp.Le, left, ParseAdditive());
      }
      else if (TryMatchLiteral(NcStdNameKeyWords.SiemensComparisonGreater))
      {
        left = new NcBinaryExpr(NcBinaryOp.Gt, left, ParseAdditive());
      }
      else if (TryMatchLiteral(NcStdNameKeyWords.SiemensComparisonLess))
      {
        left = new NcBinaryExpr(NcBinaryOp.Lt, left, ParseAdditive());
      }
      else break;
    }

    return left;
  }

  /// <summary>處置 + - 。</summary>
  private NcExpr ParseAdditive()
  {
    // "1-2-3" becomes Subtract(Subtract(1, 2), 3), which evaluates to -4.
    NcExpr left = ParseMultiplicative();
    while (true)
    {
      SkipWhitespaceOnly();
      if (_position >= _source.Length) break;
      char ch = _source[_position];
      if (ch is '+')
      {
        _position++;
        left = new NcBinaryExpr(NcBinaryOp.Add, left, ParseMultiplicative());
      }
      else if (ch is '-')
      {
        _position++;
        left = new NcBinaryExpr(NcBinaryOp.Subtract, left, ParseMultiplicative());
      }
      else break;
    }

    return left;
  }

  /// <summary>處置 * / MOD。</summary>
  private NcExpr ParseMultiplicative()
  {
    // MOD is matched as a whole word, so in "A MODB" it is not split off and the loop ends with
    // "MODB" unread.
    NcExpr left = ParseUnary();
    while (true)
    {
      SkipWhitespaceOnly();
      if (_position >= _source.Length) break;
      char ch = _source[_position];
      if (ch is '*')
      {
        _position++;
        left = new NcBinaryExpr(NcBinaryOp.Multiply, left, ParseUnary());
      }
      else if (ch is '/')
      {
        _position++;
        left = new NcBinaryExpr(NcBinaryOp.Divide, left, ParseUnary());
      }
      else if (Match(NcStdNameKeyWords.SiemensKeywordMod))
      {
        left = new NcBinaryExpr(NcBinaryOp.Mod, left, ParseUnary());
      }
      else break;
    }

    return left;
  }

  /// <summary>處置 + - 單項。</summary>
  private NcExpr ParseUnary()
  {
    SkipWhitespaceOnly();
    if (_position < _source.Length && _source[_position] ==
        '+')
    {
      // The sign recurses, so "--5" becomes Minus(Minus(5)). Because this level sits under
      // multiplication, "-2*3" becomes Multiply(Minus(2), 3).
      _position++;
      return new NcUnaryExpr(NcUnaryOp.Plus, ParseUnary());
    }

    if (_position < _source.Length && _source[_position] ==
        '-')
    {
      _position++;
      return new NcUnaryExpr(NcUnaryOp.Minus, ParseUnary());
    }

    return ParsePrimary();
  }

  /// <summary>
  /// 處置基本項：括號、變數、函式呼叫或數值常數。
  /// </summary>
  private NcExpr ParsePrimary()
  {
    SkipWhitespaceOnly();
    // This is reached when an operator has no operand, as in "1+" or "(".
    if (_position >= _source.Length) throw new FormatException(Res.MissingExpressionBodyError);
    char current = _source[_position];

    if (current == '(')
    {
      _position++;
      // The inner text is parsed from the loosest level again, so "(1+2)*3" multiplies the whole
      // sum.
      NcExpr inner = this.ParseExpression();
      Expect(')');
      return inner;
    }

    // 變數：$ 開頭
    if (current == '$')
    {
      // The name must follow '$' directly, so "$ A" gives the empty-name error. The name is
      // uppercased and prefixed, and the index text from ParseIndices is appended.
      _position++;
      int start = _position;
      while (_position < _source.Length && (char.IsLetterOrDigit(_source[_position])
               || _source[_position] == '_'))
        _position++;
      if (_position == start) throw new FormatException(
        string.Format(Res.EmptyVariableNameError, start));
      string name = _source.Substring(start, _position - start);
      string indexes = ParseIndices();
      return new NcVariableExpr(
        NcStdNameKeyWords.SiemensVariablePositionKeyWord +
        name.ToUpperInvariant() + indexes);
    }

    // 名稱：字母或底線開頭
    if (char.IsLetter(current) || current == '_')
    {
      int start = _position;
      while (_position < _source.Length && (char.IsLetterOrDigit(_source[_position])
               || _source[_position] == '_'))
        _position++;
      // Plain names keep their original case, unlike $ names.
      string name = _source.Substring(start, _position - start);
      // R 參數：R 後接十進位數字，如 R5
      if ((name[0] == 'R' ||
           name[0] == 'r') &&
          name.Length > 1 && IsAllDigits(name, 1))
      {
        // "R5" and "r5" both give SiemensVariableExt + "5". "R" alone or "R5A" fall through as
        // ordinary names. This branch returns before any check for '(' or '['.
        return new NcVariableExpr(NcStdNameKeyWords.SiemensVariableExt + name.Substring(1));
      }

      // Whitespace is skipped first, so "SIN (30)" is also read as a call.
      SkipWhitespaceOnly();
      // 函式呼叫
      if (_position < _source.Length && _source[_position] == '(')
      {
        _position++;
        // At least one argument is parsed, so "F()" fails at ')' with the invalid-character error.
        List<NcExpr> args =
        [
          ParseExpression()
        ];
        while (true)
        {
          SkipWhitespaceOnly();
          if (_position >= _source.Length || _source[_position] !=
              ',') break;
          _position++;
          args.Add(ParseExpression());
        }

        Expect(')');
        return new NcFunctionExpr(MapFunction(name), args);
      }

      // 帶索引的變數
      if (_position < _source.Length && _source[_position] ==
          '[')
        return new NcVariableExpr(name + ParseIndices());

      return new NcVariableExpr(name);
    }

    // 數值常數
    if (char.IsDigit(current) || current == '.')
    {
      // Digits and dots are collected greedily, so "1.2.3" is taken whole and then rejected by
      // double.TryParse.
      int start = _position;
      while (_position < _source.Length && (char.IsDigit
               (_source[_position]) || _source[_position] == '.'))
        _position++;

      // 科學記號
      if (_position < _source.Length && (_source[_position] ==
            'e' ||
          _source[_position] == 'E'))
      {
        // An exponent is taken only when at least one digit follows the optional sign. "1.5e3"
        // gives 1500. "2e" or "2e+" rewinds to the 'e', gives 2 and leaves the rest for the
        // caller.
        int expStart = _position;
        _position++;
        if (_position < _source.Length && (_source[_position] == '+' ||
                                           _source[_position] == '-'))
          _position++;
        if (_position < _source.Length && char.IsDigit(_source[_position]))
        {
          while (_position < _source.Length && char.IsDigit(_source[_position]))
            _position++;
        }
        else _position = expStart;
      }

      string numText = _source.Substring(start, _position - start);
      // InvariantCulture makes '.' the decimal mark. A lone "." fails here.
      if (!double.TryParse(numText, NumberStyles.Float, CultureInfo.InvariantCulture,
            out double numValue))
      {
        throw new FormatException(
          string.Format(Res.InvalidNumberFormatError, numText, start));
      }

      return new NcLiteralExpr(numValue);
    }

    // Any other character, such as '#' or an unexpected ')', ends parsing here.
    throw new FormatException(
      string.Format(Res.InvalidCharacterInExpressionError, current, _position));
  }

  /// <summary>解析 <c>[...]</c> 索引；無索引時傳回空索引字串。</summary>
  private string ParseIndices()
  {
    SkipWhitespaceOnly();
    if (_position >= _source.Length || _source[_position] !=
        '[') return NcStdNameKeyWords.SiemensIndexEmpty;
    _position++;
    StringBuilder buffer = new StringBuilder(NcStdNameKeyWords.SiemensIndexBegin);
    while (true)
    {
      SkipWhitespaceOnly();
      // Each index is one run of letters, digits or underscores, uppercased. "[ i , 2 ]" gives
      // "I,2" between SiemensIndexBegin and "]". "[]" raises the indexer error, and "[i+1]" fails
      // at '+' in Expect.
      int indexStart = _position;
      while (_position < _source.Length && (char.IsLetterOrDigit(_source[_position])
               || _source[_position] == '_'))
        _position++;
      if (_position == indexStart)
        throw new FormatException(string.Format(Res.InvalidIndexerAtPositionError, _position));
      buffer.Append(_source.Substring(indexStart, _position - indexStart).ToUpperInvariant());
      SkipWhitespaceOnly();
      if (_position >= _source.Length || _source[_position] !=
          ',') break;
      _position++;
      buffer.Append(',');
    }

    Expect(']');
    buffer.Append(']');
    return buffer.ToString();
  }

  /// <summary>自指定位置起是否全為數字。</summary>
  private static bool IsAllDigits(string source, int offset)
  {
    for (int i = offset; i < source.Length; i++)
    {
      if (!char.IsDigit(source[i])) return false;
    }

    return true;
  }

  /// <summary>映射函式名稱。</summary>
  private static string MapFunction(string name)
  {
    // The name is uppercased only for the comparison. Names not listed are returned as written.
    return name.ToUpperInvariant() switch
    {
      NcStdNameKeyWords.FunctionCos1 => NcStdNameKeyWords.CosFunctionName,
      NcStdNameKeyWords.FunctionSin1 => NcStdNameKeyWords.SinFunctionName,
      _ => name,
    };
  }

  #endregion 解析演算

  #region 輔助方法

  /// <summary>
  /// 不分大小寫比對關鍵字，且其後不可緊接字母、數字或底線。比對成功後位置後移，失敗時不變。<br/>
  /// <c>Match(NcStdNameKeyWords.SiemensKeywordAnd)</c> 不會命中 <c>ANDA</c>。
  /// </summary>
  private bool Match(string token)
  {
    SkipWhitespaceOnly();
    if (_position + token.Length > _source.Length) return false;

    for (int i = 0; i < token.Length; i++)
    {
      // Only source characters are uppercased, so a token can match only if its own letters are
      // uppercase. The boundary check below keeps "ORDER" from yielding OR.
      if (char.ToUpperInvariant(_source[_position + i]) != token[i]) return false;
    }

    int endPos = _position + token.Length;
    if (endPos < _source.Length)
    {
      if (char.IsLetterOrDigit(_source[endPos]) ||
          _source[endPos] == '_')
        return false;
    }

    _position = endPos;
    return true;
  }

  /// <summary>
  /// 逐字比對運算子字面。比對成功後位置後移；失敗時不變。<br/>
  /// 單字元的 <c>&lt;</c> 或 <c>&gt;</c> 後接 <c>=</c> 或 <c>&gt;</c> 時不視為命中。
  /// </summary>
  private bool TryMatchLiteral(string token)
  {
    SkipWhitespaceOnly();
    if (_position + token.Length > _source.Length) return false;

    for (int i = 0; i < token.Length; i++)
    {
      // The comparison is exact and case-sensitive, unlike Match.
      if (_source[_position + i] != token[i]) return false;
    }

    if (token.Length == 1)
    {
      if (token[0] == '<' ||
          token[0] == '>')
      {
        if (_position + 1 < _source.Length)
        {
          if (_source[_position + 1] == '=' ||
              _source[_position + 1] == '>')
            return false;
        }
      }
    }

    _position += token.Length;
    return true;
  }

  private void Expect(char expected)
  {
    SkipWhitespaceOnly();
    if (_position >= _source.Length || _source[_position] != expected)
    {
      // The entry points catch this FormatException and return its message as the error.
      throw new FormatException(
        $"預期字元 '{expected}' 於位置 {_position}");
    }

    _position++;
  }

  private void SkipWhitespaceOnly()
  {
    // char.IsWhiteSpace also covers tabs and line breaks.
    while (_position < _source.Length && char.IsWhiteSpace(_source[_position]))
      _position++;
  }

  #endregion 輔助方法
}
