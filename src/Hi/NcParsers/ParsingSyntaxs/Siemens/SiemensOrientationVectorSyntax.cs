/*
 * Pulls Siemens orientation words and their axis values out of a syntax piece's unparsed text and
 * records them in the piece's JSON, leaving the rest of the text for later syntaxes. Build first
 * takes bare or subscripted words with ExtractKeyValuePairs, then word/value pairs with
 * ExtractAxisValues. Both loops delete each match from the text and search again from the same
 * index. Build stores what was found under one result object. The unsupportedWarned and
 * lastFilePath fields persist across Build calls on one instance, so the unsupported warning is
 * raised once per run of pieces from the same file.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using App.Localization;
using Hi.Common.Collections;
using Hi.Common.XmlUtils;
using Hi.NcParsers.Dependencys;
using Hi.NcParsers.EvaluationSyntaxs.Evaluation;
using Hi.NcParsers.EvaluationSyntaxs.Siemens;
using Hi.NcParsers.Keywords.Siemens;
using Hi.NcParsers.Syntaxs;

namespace Hi.NcParsers.ParsingSyntaxs.Siemens;

/// <summary>
/// SIEMENS の方向・姿勢語の軸値を構文解析段階で抽出し,
/// 構文片の json へ格納する.
/// </summary>
public class SiemensOrientationVectorSyntax : ISituNcSyntax
{
    #region 定数およびstatic変数

    /// <summary>
    /// 方向・姿勢語と続く値の抜き出し用の正規表現.
    /// </summary>
    private static readonly Regex AxisValueRegex =
        new(SoftNcUtil.RegexFlagPrefix + StringTable.AxisValuePattern(),
            RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// 方向語そのものの抜き出し用の正規表現.
    /// </summary>
    private static readonly Regex WordRegex =
        new(
            SoftNcUtil.RegexFlagPrefix + StringTable.CachedText134()
            + string.Join(StringTable.CachedText310(), SiemensKeywords.OrientationWords.Select(Regex.Escape))
            + StringTable.WordPatternSuffix(),
            RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// 明示的に空の軸値指定を表す値の判定用の正規表現.
    /// </summary>
    private static readonly Regex ClearedValueRegex = new(StringTable.ClearedValuePattern(), RegexOptions.Compiled);

    /// <summary>
    /// 空白に続く場合に空の軸値指定とみなす値の判定用の正規表現.
    /// </summary>
    private static readonly Regex NullValueRegex = new(StringTable.NullValuePattern(), RegexOptions.Compiled);

    /// <summary>
    /// 値式の終端判定用の式パーサ.
    /// </summary>
    private static readonly ExpressionPrefixParser PrefixParser = NcExpressionDialectUtil.MakePrefixParser(NcExpressionDialect.Siemens);

    #endregion

    #region フィールド

    /// <summary>
    /// 未対応警告済みか.
    /// </summary>
    private bool unsupportedWarned;

    /// <summary>
    /// 直前に処理したファイルのパス.
    /// </summary>
    private string? lastFilePath;

    #endregion

    #region 公開メソッド

    /// <summary>
    /// 名前 AST の XML ソースを構築する.
    /// </summary>
    /// <param name="baseDirectory"></param>
    /// <param name="relFile"></param>
    /// <param name="exhibitionOnly"></param>
    /// <returns></returns>
    public XElement MakeXmlSource(string baseDirectory, string relFile,
        bool exhibitionOnly)
    {
        // Only the element name is written, and the XElement constructor ignores its argument, so
        // the syntax has no configuration to round-trip.
        return new XElement(XName);
    }

    #endregion

    #region 構築子

    /// <summary>
    /// 構文解析用構築子.
    /// </summary>
    public SiemensOrientationVectorSyntax()
    {
    }

    /// <summary>
    /// 構築子.
    /// </summary>
    /// <param name="src"></param>
    public SiemensOrientationVectorSyntax(XElement src)
    {
    }

    #endregion

    #region プロパティー

    /// <summary>
    /// XML 名.
    /// </summary>
    public static string XName => StringTable.OrientationVectorSyntaxName();

    /// <summary>
    /// シンタックスの名前.
    /// </summary>
    public string Name => XName;

    #endregion

    #region 公開静的メソッド

    /// <summary>
    /// XML生成メソッドの登録.
    /// </summary>
    /// <param name="factory"></param>
    public static void Reg(XFactory? factory = null)
    {
        // TryAdd keeps any generator already registered under XName, so calling Reg twice is
        // harmless.
        factory ??= XFactory.Default;
        factory.Generators.TryAdd(
            XName,
            (e, _, _, _, _) => new SiemensOrientationVectorSyntax(e));
    }

    #endregion

    #region 公開メソッド

    /// <summary>
    /// シンタックスのビルド.
    /// </summary>
    public void Build(
        LazyLinkedListNode<Hi.NcParsers.Syntaxs.SyntaxPiece> syntaxPieceNode,
        List<INcDependency> ncDependencyList,
        NcDiagnosticProgress? ncDiagnosticProgress)
    {
        var syntaxPieceJo = syntaxPieceNode.Value.JsonObject;

        // 最初の構文片で未対応警告済みフラグを再設定
        if (syntaxPieceNode.Previous is null)
        {
            // A piece with no predecessor starts a new list, so state left over from an earlier
            // list must not suppress its warning.
            this.unsupportedWarned = false;
            this.lastFilePath = null;
        }

        // インライン実行コード文中の本文は対象外
        if (syntaxPieceJo[StringTable.CachedString853()] is null
            && !SiemensInlineContextUtil.IsInlinedContext(syntaxPieceJo))
        {
            var currentFilePath = syntaxPieceNode.Value.Sentence?.FilePath;

            // A piece counts as entering another file when it carries the RelFileKey entry or its
            // sentence path differs from the last non-empty path seen. Resetting the flag then
            // lets that file warn once on its own.
            var isNonRoot = syntaxPieceJo[StringTable.RelFileKey()] is not null || (!string.IsNullOrEmpty(currentFilePath) && currentFilePath != this.lastFilePath);

            if (isNonRoot)
            {
                this.unsupportedWarned = false;
            }

            if (!string.IsNullOrEmpty(currentFilePath))
            {
                // Pieces without a path leave lastFilePath unchanged, so a path-less piece between
                // two pieces from the same file does not look like a file change.
                this.lastFilePath = currentFilePath;
            }
        }

        // Without text under this key there is nothing to extract, and no JSON is written or
        // warned about.
        var dmy = syntaxPieceJo[StringTable.CachedText307()]?.GetValue<string>();
        if (dmy is null)
        {
            return;
        }

        // The original string is kept so the comparison below can tell whether either extractor
        // removed anything; both reassign text through ref.
        var text = dmy;

        var grammarItemJsonArray = ExtractKeyValuePairs(ref text);
        var orientationKeyValuePairJo = ExtractAxisValues(syntaxPieceJo, ref text);

        if (text != dmy)
        {
            SoftNcUtil.SetAndTrimUnparsedText(syntaxPieceJo, text);
        }

        // When neither extractor found anything, the piece is left untouched and no warning is
        // raised.
        if (orientationKeyValuePairJo is null && grammarItemJsonArray is null)
        {
            return;
        }

        {
            var x = new JsonObject();
            if (orientationKeyValuePairJo is { } keyValuePairJo)
            {
                x[StringTable.CachedString846()] = keyValuePairJo;
            }

            if (grammarItemJsonArray is { } cc)
            {
                x[StringTable.GrammarItemsKey()] = cc;
            }

            // The result object holds only the parts that were found; it replaces any earlier
            // value under this top-level key.
            syntaxPieceJo[StringTable.CachedString845()] = x;
        }

        // Any later piece that yields orientation data stays silent until a new list or file
        // resets the flag.
        if (this.unsupportedWarned)
        {
            return;
        }
        this.unsupportedWarned = true;
        ncDiagnosticProgress?.UnsupportedWarning(
            syntaxPieceNode.Value,
            StringTable.UnsupportedWarningTitle(),
            StringTable.UnsupportedWarningDetail(),
            null);
    }

    #endregion

    #region メソッド
    /// <summary>
    /// 短文から方向・姿勢語 (括弧内の添字を含む) を抜き出して配列へ格納し,
    /// 抜き出した語を除いた短文を <paramref name="text"/> で返す.
    /// 方向・姿勢語がない場合は null を返す.
    /// </summary>
    /// <param name="text"></param>
    /// <returns></returns>
    private static JsonArray? ExtractKeyValuePairs(ref string text)
    {
        JsonArray? grammarItemJo = null;

        var index = 0;
        // Each pass either moves index forward or shortens text, so the loop always ends.
        while (WordRegex.Match(text, index) is { Success: true } n)
        {
            var orientationIndexEnd   = n.Index + n.Length;

            // 数値表記や識別子の一部として現れた語は対象外
            if (IsPartOfName(text, n.Index))
            {
                index = orientationIndexEnd;
                continue;
            }

            // Group 1 is the matched word itself; it is upper-cased so mixed-case input yields the
            // same key.
            var word  = n.Groups[1].Value.ToUpperInvariant();

            // 空白を除いた先で括弧 '(' が続くかで添字の有無を判定する
            var tailPos = orientationIndexEnd;
            for (; tailPos < text.Length && char.IsWhiteSpace(text[tailPos]); tailPos++)
            {
            }

            if (tailPos < text.Length && text[tailPos] == '(')
            {
                // When the parenthesis is unbalanced, the word is skipped and left in the text,
                // where ExtractAxisValues can still see it.
                var parenClose = FindClosingParen(text, tailPos);
                if (parenClose < 0)
                {
                    index = orientationIndexEnd;
                    continue;
                }

                // The subscript is the trimmed content between the brackets, so a word followed by
                // " ( a+1 )" gets "a+1" appended between the two cached texts.
                var pp = text.Substring(tailPos + 1, parenClose - tailPos - 1).Trim();
                word                     += StringTable.CachedText134() + pp + StringTable.CachedText136();
                orientationIndexEnd = parenClose + 1;
            }

            grammarItemJo ??= new JsonArray();
            grammarItemJo.Add(word);
            // The word, any subscript and the following whitespace are removed, so the next match
            // begins where this one did.
            text = RemoveWithTrailingWhiteSpace(text, n.Index, orientationIndexEnd - n.Index);

            // 抜き出した位置を次の検索開始位置とする
            index = n.Index;
        }

        return grammarItemJo;
    }

    /// <summary>
    /// 短文から方向・姿勢語とその値を抜き出して辞書へ格納し,
    /// 抜き出した文字列を除いた短文を <paramref name="text"/> で返す.
    /// 値を持つ方向・姿勢語がない場合は null を返す.
    /// </summary>
    /// <param name="syntaxPieceJo"></param>
    /// <param name="text"></param>
    /// <returns></returns>
    private static JsonObject? ExtractAxisValues(JsonObject syntaxPieceJo, ref string text)
    {
        JsonObject? axisValuesJo = null;

        var index = 0;
        while (AxisValueRegex.Match(text, index) is { Success: true } n)
        {
            // wordLength spans from the match start to the value group, so removing it also drops
            // anything between the word and its value.
            var wordLength = n.Groups[2].Index - n.Index;

            // 数値表記や識別子の一部として現れた語は対象外
            if (IsPartOfName(text, n.Index))
            {
                index = n.Index + wordLength;
                continue;
            }

            var word  = n.Groups[1].Value.ToUpperInvariant();
            var tailText = n.Groups[2].Value;
            // isSpaced is true when the character just before the value is whitespace;
            // NullValueRegex is only trusted in that case.
            var isSpaced = tailText.Length > 0 && char.IsWhiteSpace(text[n.Groups[2].Index - 1]);

            // 値のない語および空の軸値指定
            if (tailText.Length == 0 || ClearedValueRegex.IsMatch(tailText) || (isSpaced && NullValueRegex.IsMatch(tailText)))
            {
                // A value-less or cleared word is stored through AddValue in the nested object
                // rather than in axisValuesJo. Only the word part is removed, so the tail text
                // stays for later parsing.
                AddValue(syntaxPieceJo, word, StringTable.CachedText17());
                text = text.Remove(n.Index, wordLength);
                index = n.Index;
                continue;
            }

            // 値式として解けない場合は最初の空白までを値とする
            if (PrefixParser is null || !PrefixParser(tailText, out var length) || length <= 0)
            {
                // Fallback for a tail the expression parser cannot read: the value ends at the
                // first whitespace, so a tail of "abc def" gives "abc". These values also go
                // through AddValue, so a piece with only such values returns null here.
                var firstWordLength = 0;
                for (; firstWordLength < tailText.Length && !char.IsWhiteSpace(tailText[firstWordLength]); firstWordLength++)
                {
                }

                AddValue(syntaxPieceJo, word, tailText.Substring(0, firstWordLength));
                text = RemoveWithTrailingWhiteSpace(text, n.Index, wordLength + firstWordLength);
                index = n.Index;
                continue;
            }

            var valueText = tailText.Substring(0, length).Trim();
            // Values that parse in the invariant culture become numbers, so "1.5" is stored as
            // 1.5; any other text such as a variable expression is kept as a string.
            JsonNode? valueNode = double.TryParse(valueText, NumberStyles.Float, CultureInfo.InvariantCulture, out var num)
                ? JsonValue.Create(num)
                : JsonValue.Create(valueText);

            axisValuesJo ??= new JsonObject();
            // The first value for a word goes into the returned dictionary; repeats are appended
            // to the per-name arrays so none is lost.
            if (!axisValuesJo.ContainsKey(word))
            {
                axisValuesJo[word] = valueNode;
            }
            else
            {
                AddValueToArray(syntaxPieceJo, word, valueNode);
            }

            text = RemoveWithTrailingWhiteSpace(text, n.Index, wordLength + length);
            index = n.Index;
        }

        return axisValuesJo;
    }

    /// <summary>
    /// 抜き出した値を構文片の入れ子の辞書へ格納する.
    /// 同名の値がすでにある場合は配列側へ格納する.
    /// </summary>
    /// <param name="syntaxPieceJo"></param>
    /// <param name="name"></param>
    /// <param name="value"></param>
    private static void AddValue(JsonObject syntaxPieceJo, string name, string value)
    {
        var pieceJo = SoftNcUtil.GetOrCreateNestedObject(syntaxPieceJo);

        // This nested object is separate from the top-level entry Build writes under the same key.
        if (pieceJo[StringTable.CachedString845()] is not JsonObject bobJo)
        {
            bobJo = new JsonObject();
            pieceJo[StringTable.CachedString845()] = bobJo;
        }

        // As with axis values, the first value per name is kept here and later duplicates are
        // appended through AddValueToArray.
        if (!bobJo.ContainsKey(name))
        {
            bobJo[name] = value;
        }
        else
        {
            AddValueToArray(syntaxPieceJo, name, JsonValue.Create(value));
        }
    }

    /// <summary>
    /// 抜き出した値を構文片の入れ子の辞書の名前ごとの配列の後方へ格納する.
    /// </summary>
    /// <param name="syntaxPieceJo"></param>
    /// <param name="name"></param>
    /// <param name="value"></param>
    private static void AddValueToArray(JsonObject syntaxPieceJo, string name, JsonNode? value)
    {
        var pieceJo = SoftNcUtil.GetOrCreateNestedObject(syntaxPieceJo);

        if (pieceJo[StringTable.ValueArraysKey()] is not JsonObject bobJo)
        {
            bobJo = new JsonObject();
            pieceJo[StringTable.ValueArraysKey()] = bobJo;
        }

        if (bobJo[name] is not JsonArray bca)
        {
            bca = new JsonArray();
            bobJo[name] = bca;
        }
        bca.Add(value);
    }

    /// <summary>
    /// 語が数値表記または識別子の一部で現れているか.
    /// </summary>
    /// <param name="text"></param>
    /// <param name="index"></param>
    /// <returns></returns>
    private static bool IsPartOfName(string text, int index)
    {
        var i = index;
        // Walks left over the run of letters, digits, '_' and '.' that directly precedes the word.
        for (; i > 0 && (char.IsLetterOrDigit(text[i - 1]) || text[i - 1] == '_' || text[i - 1] == '.'); i--)
        {
        }

        // A run preceded by '$' is treated as part of a name, so words inside such names are
        // ignored.
        if (i > 0 && text[i - 1] == '$')
        {
            return true;
        }

        // Nothing directly before the word means it stands alone.
        if (i == index)
        {
            return false;
        }

        if (text[i] == '_')
        {
            return true;
        }

        // A prefix of at least two characters that starts with a letter followed by a letter or
        // '_' marks an identifier. "AB" before the word returns true, while a single letter such
        // as "X", or "R1", returns false. A run starting with a digit, such as "1.5", also returns
        // false.
        return char.IsLetter(text[i])
               && i + 1 < index
               && (char.IsLetter(text[i + 1]) || text[i + 1] == '_');
    }

    /// <summary>
    /// '(' が text[openIndex] に対応する ')' の位置.
    /// </summary>
    /// <param name="text"></param>
    /// <param name="openIndex"></param>
    /// <returns></returns>
    private static int FindClosingParen(string text, int openIndex)
    {
        // Depth counting makes nested brackets match correctly: "(a(b))" searched from 0 returns
        // 5. An unbalanced text returns -1.
        var depth = 0;
        for (var i = openIndex; i < text.Length; i++)
        {
            if (text[i] == '(')
            {
                depth++;
            }
            else if (text[i] == ')')
            {
                if (--depth is 0)
                {
                    return i;
                }
            }
        }
        return -1;
    }

    /// <summary>
    /// text[index .. index+length-1] とその後の空白を取り除いた短文.
    /// </summary>
    /// <param name="text"></param>
    /// <param name="index"></param>
    /// <param name="length"></param>
    /// <returns></returns>
    private static string RemoveWithTrailingWhiteSpace(string text, int index, int length)
    {
        // Example: text "A B  C" with index 2 and length 1 removes "B  " and leaves "A C".
        var right = index + length;
        for (; right < text.Length && char.IsWhiteSpace(text[right]); right++)
        {
        }

        return text.Remove(index, right - index);
    }

    #endregion
}
