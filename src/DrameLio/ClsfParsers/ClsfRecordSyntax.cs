/*
 * Turns the raw block text under WordKey into a record under ClsfRecordKey that holds a Command
 * string and a Params array. Normalize first folds continuation lines and comments into one line.
 * Build then splits that line at the first slash, and ConvertParam makes each comma-separated
 * parameter a number when it parses as one. Every path that reaches parsing clears the unparsed
 * text, so no later step sees the block as leftover text.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using Hi.Common.Collections;
using Hi.Common.Messages;
using Hi.Common.XmlUtils;
using Hi.NcParsers;
using Hi.NcParsers.Dependencys;
using Hi.NcParsers.Syntaxs;
using App.Localization;
#nullable enable
namespace DrameLio.ClsfParsers;

public class ClsfRecordSyntax : ISituNcSyntax
{
    /// <summary>
    /// SyntaxPiece.JsonObject 内でレコード解析結果が格納されるキー名。
    /// </summary>
    public static string ClsfRecordKey => StringTable.CachedText209();

    /// <summary>
    /// SyntaxPiece.JsonObject 内でブロック本体文字列が格納されるキー名。
    /// </summary>
    public static string WordKey => StringTable.CachedText307();

    /// <summary>
    /// SyntaxPiece.JsonObject 内で Params 配列のキー名。
    /// </summary>
    public static string ParamsKey => StringTable.CachedText211();

    public static void Reg(XFactory? factory = null)
    {
        (factory ?? XFactory.Default).Generators.TryAdd(
            XName,
            static (d, b, f, p, _) => new ClsfRecordSyntax());
    }

    public static string XName => nameof(ClsfRecordSyntax);

    public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
        => new(XName);

    public string Name => nameof(ClsfRecordSyntax);

    /// <summary>
    /// SyntaxPiece を処理して結果を書き込みます。
    /// </summary>
    public void Build(LazyLinkedListNode<SyntaxPiece> syntaxPieceNode, List<INcDependency>? ncDependencyList, NcDiagnosticProgress? ncDiagnosticProgress)
    {
        var jsonObject = syntaxPieceNode.Value.JsonObject;
        var wordJsonNode = jsonObject[WordKey];
        if (wordJsonNode is null) return;
        var raw = wordJsonNode.GetValue<string>();
        if (raw is null) return;

        var normalized = Normalize(raw);
        // A block that is only comments or blank lines produces no ClsfRecordKey entry, so later
        // steps that look for a record skip it.
        if (normalized.Length == 0)
        {
            SoftNcUtil.SetAndTrimUnparsedText(jsonObject, string.Empty);
            return;
        }

        // Only the first slash splits: in 'A/B/C' the command is 'A' and the single parameter is
        // 'B/C'.
        int slash = normalized.IndexOf('/');
        // For 'LOAD, TOOL/5' the command becomes 'LOAD TOOL' after the replace below.
        var command = (slash < 0 ? normalized : normalized[..slash]).Trim();
        // 句読点でレコードタイプと修飾語を区切り（",",";" など）正規化する
        command = Regex.Replace(command, @"[,;\s]+", " ");
        var paramsArr = new JsonArray();
        if (slash >= 0)
        {
            var tail = normalized[(slash + 1)..];
            // Splitting keeps empty entries, so 'GOTO/1,,2' yields [1, "", 2] and parameter
            // positions stay aligned.
            foreach (var raw1 in tail.Split(','))
                paramsArr.Add(ConvertParam(raw1.Trim()));
        }

        jsonObject[ClsfRecordKey] = new JsonObject
        {
            [StringTable.CachedText210()] = command,
            [ParamsKey] = paramsArr,
        };
        SoftNcUtil.SetAndTrimUnparsedText(jsonObject, string.Empty);
    }

    /// <summary>
    /// ブロック文字列を正規化します。
    /// </summary>
    public static string Normalize(string blockText)
    {

        // Example: 'GOTO/1,2,$' followed by the line '3' becomes 'GOTO/1,2, 3', which later splits
        // into three numeric parameters because each one is trimmed.
        var normalized = new List<string>();
        foreach (var rawLine in blockText.Split('\n'))
        {
            var line = rawLine.TrimEnd('\r');
            string result = ClsfSegmenter.StripComment(line).Trim();

            // A trailing dollar sign marks a continuation; only one is removed, and the text
            // before it is right-trimmed.
            if (result.Length > 0 && result[^1] == '$')
                result = result[..^1].TrimEnd();

            if (result.Length > 0)
                normalized.Add(result);
        }
        return string.Join(" ", normalized).Trim();
    }

    private static JsonNode ConvertParam(string raw)
    {
        try
        {
            // XmlConvert parses with invariant rules, so '1e3' becomes 1000 while 'T1' stays text;
            // INF, -INF and NaN are also read as numbers.
            return XmlConvert.ToDouble(raw);
        }
        catch (FormatException) { }
        catch (OverflowException) { }
        catch (ArgumentNullException) { }
        // Anything that does not parse, including an empty string, stays as the trimmed text.
        return raw;
    }
}
