/*
 * Pulls an inspection script and an exhibition comment out of a sentence's unparsed text,
 * using a configurable pre-marker and post-marker, and stores them under the sentence's script
 * part. Every call first checks the raw block text for the legacy ";@" marker. It warns at most
 * once per file path per pass, using a lock-guarded set that is emptied whenever the root node is
 * built. The markers load from and save to XML and fall back to the defaults when an element is
 * missing.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Hi.Common.Collections;
using Hi.Common.XmlUtils;
using Hi.NcParsers.Dependencys;
using Hi.NcParsers.Syntaxs;

namespace Hi.NcParsers.ParsingSyntaxs;

/// <summary>
/// 点検用のC#スクリプトに関する構文解析を行います。
/// preMarker (既定 "@@") と postMarker (既定 "@@^") を認識して、
/// スクリプト部分を <c>ScriptPart</c> に、Comment 部分を
/// <c>ExhibitionCommentPart</c> に格納します。
/// </summary>
public class CsScriptSyntax : ISituNcSyntax, IMakeXmlSource
{
    public const string DefaultPreMarker = "@@";
    /// <summary>
    /// The post-marker begins with the pre-marker, which is why TryExtract has to look for it
    /// first.
    /// </summary>
    public const string DefaultPostMarker = "@@^";

    /// <summary>
    /// 旧仕様の preMarker。このマーカーで始まるブロックが残置される可能性があるのを
    /// 警告メッセージで通知するために参照するのみ。
    /// </summary>
    public const string LegacyPreMarker = ";@";

    public static void Reg(XFactory? factory = default)
    {
        factory ??= XFactory.Default;
        factory.Generators.TryAdd(XName, (d, _, _, _, _) => new CsScriptSyntax(d));
    }

    public static string XName => nameof(CsScriptSyntax);

    public string PreMarker { get => _preMarker; set => _preMarker = value; }

    public string PostMarker { get => _postMarker; set => _postMarker = value; }

    private string _preMarker = DefaultPreMarker;
    private string _postMarker = DefaultPostMarker;

    // 旧 preMarker が残置している可能性のある文書を 1 度だけ警告するための、
    // 処理済み FilePath 集合。
    private readonly HashSet<string> _legacyWarnedFilePaths =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// A warning needs the legacy marker to be followed by a dotted call shaped like word.word( so
    /// a bare ";@" elsewhere in the text raises nothing.
    /// </summary>
    private static readonly Regex s_legacyHintRegex =
        new(@";@\w+\.\w+\(", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    public CsScriptSyntax()
    {
    }

    public CsScriptSyntax(XElement src)
    {
        // A missing element casts to null, and the default marker is used instead.
        PreMarker = (string?)src.Element(nameof(PreMarker)) ?? DefaultPreMarker;
        PostMarker = (string?)src.Element(nameof(PostMarker)) ?? DefaultPostMarker;
    }

    public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
    {
        return new XElement(XName,
            new XElement(nameof(PreMarker), PreMarker),
            new XElement(nameof(PostMarker), PostMarker));
    }

    public string Name => nameof(CsScriptSyntax);

    public void Build(LazyLinkedListNode<SyntaxPiece> syntaxPieceNode,
        List<INcDependency>? ncDependencyList, NcDiagnosticProgress? ncDiagnosticProgress)
    {
        Warn_LegacyPreMarker(syntaxPieceNode, ncDiagnosticProgress);

        var ncJson = syntaxPieceNode.Value.JsonObject;

        // The text is read from the sentence's unparsed text, and nothing is parsed if it is absent.
        if (ncJson[SoftNcUtil.UnparsedTextPath] is not { } unparsedTextNode)
            return;

        var unparsedText = unparsedTextNode.GetValue<string>();

        if (TryExtract(unparsedText, out var trimmed, out var scriptCode, out var comment))
        {
            SoftNcUtil.SetAndTrimUnparsedText(ncJson, trimmed);

            // An existing ScriptPart object is reused so that keys already written there stay, and
            // only the parts actually found are set.
            var scriptObj = ncJson[nameof(SentenceJsonElements.ScriptPart)] as JsonObject ?? new JsonObject();
            if (scriptCode != null)
                scriptObj[nameof(SentenceJsonElements.ScriptCode)] = scriptCode;
            if (comment != null)
                scriptObj[nameof(SentenceJsonElements.ExhibitionCommentPart)] = comment;

            ncJson[nameof(SentenceJsonElements.ScriptPart)] = scriptObj;
        }
    }

    private void Warn_LegacyPreMarker(
        LazyLinkedListNode<SyntaxPiece> syntaxPieceNode, NcDiagnosticProgress? ncDiagnosticProgress)
    {
        var sentence = syntaxPieceNode.Value.Sentence;
        int lineNo;
        // Every call on this instance shares the set, so it is cleared, read and added to only
        // under this lock.
        lock (_legacyWarnedFilePaths)
        {
            // ルートノードに戻ってきたタイミングで「処理済みファイルパス」の集合をクリアして、
            // 再解析の 1 回目は警告を出すようにする。
            if (syntaxPieceNode.Previous == null)
                _legacyWarnedFilePaths.Clear();

            // The clearing above still runs when no progress object is given, so a new pass always
            // starts with an empty set.
            if (ncDiagnosticProgress == null)
                return;

            var blockText = sentence?.BlockText;
            // Add returns false for a path that was already warned, so each file is reported once
            // per pass, and a null path counts as the empty string. The cheap Contains check runs
            // before the regex.
            if (blockText == null
                || !blockText.Contains(LegacyPreMarker, StringComparison.Ordinal)
                || !s_legacyHintRegex.IsMatch(blockText)
                || !_legacyWarnedFilePaths.Add(sentence!.FilePath ?? string.Empty))
                return;
        }
        lineNo = sentence.FirstIndexedFileLine?.LineNo ?? 0;
        ncDiagnosticProgress.ConfigurationWarningFmt(
            syntaxPieceNode.Value, nameof(CsScriptSyntax),
            $"{sentence!.FilePath}.{lineNo}行 「{LegacyPreMarker}」で始まるブロックが含まれています。スクリプト指定は「{PreMarker}{{スクリプト}}」形式です。検出件数: 1");
    }

    /// <summary>
    /// 文章に PreMarker、PostMarker があるか調べる。
    /// </summary>
    private bool TryExtract(
        string? unparsedText, out string? trimmed, out string? scriptCode, out string? comment)
    {
        trimmed = unparsedText;
        scriptCode = null;
        comment = null;

        if (unparsedText == null)
            return false;

        var detected = false;

        // These are built on each call because the markers are settable. Escaping makes the
        // markers literal, and "." stops at a line break, so each part runs from its marker to the
        // end of that line.
        var postRegex = new Regex(Regex.Escape(PostMarker) + @"(.*)");
        var preRegex = new Regex(Regex.Escape(PreMarker) + @"(.*)");

        // The post-marker is matched first, because the pre-marker regex would otherwise match the
        // start of "@@^" and swallow the comment into the script.
        var matchPost = postRegex.Match(trimmed!);
        if (matchPost.Success)
        {
            detected = true;
            trimmed = trimmed!.Replace(matchPost.Value, string.Empty);
            // When the post-marker comes before the pre-marker, as in "@@^note @@Check()", the
            // whole tail "note @@Check()" becomes the comment and no script is found.
            comment = matchPost.Value.Substring(PostMarker.Length);
        }

        // For "G01 @@Check() @@^note", the post match gives comment "note" and leaves "G01
        // @@Check() ". This match then gives script "Check() " and leaves "G01 ". Replace removes
        // every occurrence of the matched text.
        var matchPre = preRegex.Match(trimmed!);
        if (matchPre.Success)
        {
            detected = true;
            trimmed = trimmed!.Replace(matchPre.Value, string.Empty);
            scriptCode = matchPre.Value.Substring(PreMarker.Length);
        }

        return detected;
    }

}
