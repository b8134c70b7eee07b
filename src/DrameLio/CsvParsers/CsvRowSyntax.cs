/*
 * Turns one CSV toolpath row into a JSON object of typed cell values and stores it on the row's
 * syntax piece. Build needs the column titles of the CSV segmenter from the dependency list; a
 * blank row, or one with no titles, is left untouched. GetCSVItemJsonNode converts each cell.
 * Control columns named by CsvRunnerConfig stay as text, and other cells are tried as a number,
 * then a boolean, and otherwise kept as text. The XML form is only the element name, as this
 * syntax has no settings.
 */
using Hi.Common.CsvUtils;
using Hi.Common.XmlUtils;
using Hi.Common.Collections;
using Hi.NcParsers;
using Hi.NcParsers.Dependencys;
using Hi.NcParsers.Dependencys.SystemWired;
using Hi.NcParsers.Syntaxs;
using App.Localization;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Xml.Linq;
using System.Xml;

namespace DrameLio.CsvParsers;

/// <summary>
/// 数値制御プログラムの一行の区間を表す
/// </summary>
public class CsvRowSyntax :
    ISituNcSyntax {
    public const string CsvRowKey = "CsvRow";

    #region Reg メンバ

    /// <summary>
    /// The generator ignores the source element, since MakeXmlSource writes no content.
    /// </summary>
    public static void Reg( XFactory? factory = null ) {
        factory ??= XFactory.Default;

        factory.Generators.TryAdd( XName, ( _, _, _, _, _ )
            => new CsvRowSyntax() );
    }

    #endregion Reg メンバ

    #region XNamed メンバ

    public static string XName => StringTable.CachedString2837();

    #endregion

    #region IMakeXmlSource メンバ

    public XElement MakeXmlSource(
        string baseDirectory,
        string relFile,
        bool exhibitionOnly )
    {
        return new XElement( XName );
    }

    #endregion IMakeXmlSource メンバ

    #region ISituNcSyntax メンバ

    /// <summary>
    /// Returns the same string as XName.
    /// </summary>
    public string Name => StringTable.CachedString2837();

    public void Build(
        LazyLinkedListNode<SyntaxPiece> syntaxPieceNode,
        List<INcDependency>? ncDependencyList,
        NcDiagnosticProgress? ncDiagnosticProgress )
    {
        var syntaxPiece = syntaxPieceNode.Value;

        // 空行はスキップ
        if ( string.IsNullOrWhiteSpace( syntaxPiece.Sentence?.BlockText ) )
            return;

        // Only the first SegmenterDependency is checked; if its segmenter is not a CsvSegmenter or
        // has no titles, cells cannot be matched to columns, and the row gets no JSON.
        if ( ncDependencyList?.OfType<SegmenterDependency>().FirstOrDefault()?.Segmenter
                 is not CsvSegmenter csvSegmenter
             || csvSegmenter.TitleList is not { Count: > 0 } titleList )
        {
            return;
        }

        // With no CsvRunnerConfig in the list, a new default config is used, so the special-tag
        // check always has a config to compare against.
        var runnerConfig = ncDependencyList?.OfType<CsvRunnerConfig>().FirstOrDefault() ?? new();

        // CSV行のパース
        var csvDictionary
            = CsvInputKit.GetCsvDictionary( titleList, syntaxPiece.Sentence.BlockText );

        // The object is stored under one key of the piece's JsonObject, replacing any earlier
        // value at that key.
        var jsonObject = new JsonObject();
        foreach ( var item in csvDictionary )
            jsonObject[item.Key] = GetCSVItemJsonNode( item.Key, item.Value, runnerConfig );

        syntaxPiece.JsonObject[StringTable.CachedText208()] = jsonObject;
    }

    /// <summary>
    /// <para>
    /// CSV行アイテムに対応する<see cref="JsonNode"/>を取得する。
    /// </para>
    /// <para>
    /// 変数値は、<see cref="double"/>型か<see cref="bool"/>型に変換可能な場合は、
    /// <see cref="double"/>型もしくは<see cref="bool"/>型として扱う
    /// （変換できない場合は単に<see cref="string"/>型として扱う）。
    /// </para>
    /// </summary>
    private static JsonNode? GetCSVItemJsonNode(
        string key,
        string? value,
        CsvRunnerConfig csvRowControlTags )
    {
        // A null cell becomes a JSON null, so its key still appears in the object.
        if ( value is null ) return null;
        // Control columns skip conversion, so "10" under the duration column stays the text "10".
        if ( IsSpecialTag( key, csvRowControlTags ) ) return value;

        // A number is tried before a boolean, so "1" becomes 1.0 rather than true; "2.5" becomes
        // 2.5, while "2,5" fails here.
        try {
            return XmlConvert.ToDouble( value );
        } catch ( FormatException ) {
        } catch ( OverflowException ) {
        } catch ( ArgumentNullException ) {
        }

        // XmlConvert.ToBoolean is case-sensitive: "true" becomes a JSON true, but "True" fails and
        // stays text.
        try {
            return XmlConvert.ToBoolean( value );
        } catch ( FormatException ) {
        } catch ( ArgumentNullException ) {
        }

        // Anything that is neither a number nor a boolean, such as "G01", stays a string.
        return value;
    }

    /// <summary>
    /// パラメータ名がCSV特殊IDならtrue、そうでないならfalse
    /// </summary>
    private static bool IsSpecialTag(
          string parameter,
          CsvRunnerConfig csvRowControlTags )
    {
        // A column is special if it equals one of the five configured tag names or is a key of
        // ParsingDictionary; string == compares ordinally and case-sensitively.
        return parameter == csvRowControlTags.LineBeginCsScriptTag
               || parameter == csvRowControlTags.LineEndCsScriptTag
               || parameter == csvRowControlTags.DurationTag
               || parameter == csvRowControlTags.ActualTimeTag
               || parameter == csvRowControlTags.SpindleDirectionTag
               || csvRowControlTags.ParsingDictionary
                   .ContainsKey( parameter );
    }

    #endregion ISituNcSyntax メンバ
}
