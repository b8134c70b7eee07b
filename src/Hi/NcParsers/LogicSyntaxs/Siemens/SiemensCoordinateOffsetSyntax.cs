/*
 * Fills each syntax piece's JSON with the active coordinate keyword and its offset. Build takes
 * the keyword from the system-reported list first, then the piece's current coordinate id, then
 * one found by searching earlier pieces. It then resolves the offset from the dependency list and
 * writes the section and then the translation into the same JSON. Reg lets the empty element from
 * MakeXmlSource rebuild this stateless syntax.
 */
namespace Hi.NcParsers.LogicSyntaxs.Siemens;
using Hi.Geom;
using System.Xml.Linq;
using System.Collections.Concurrent;
using System.Text.Json.Nodes;
using Hi.NcParsers;
using Hi.NcParsers.Dependencys;
using Hi.NcParsers.Syntaxs;
using Hi.Common.Collections;
using Hi.Common.XmlUtils;
using Hi.NcParsers.Keywords.Generic;
using Hi.NcParsers.Keywords.Siemens;
using App.Localization;

/// <summary>コマンド副座標系設定構文。</summary>
public class SiemensCoordinateOffsetSyntax : ISituNcSyntax, INcSyntax, IMakeXmlSource
{
    public static void Reg( XFactory? factory = null )
    {
        factory ??= XFactory.Default;
        // TryAdd keeps any generator already registered under this name, and the generator ignores
        // the element's content.
        factory.Generators.TryAdd( XName, ( src, baseDirectory, relFile, progress, args ) => new SiemensCoordinateOffsetSyntax( src ) );
    }

    public static string XName
    {
        get => StringTable.StringAt3691();
    }

    /// <summary>コマンド副座標の現在値を記録する内部構文。
    /// </summary>
    public SiemensCoordinateOffsetSyntax()
    { }

    /// <summary>コマンド副座標の現在値を記録する内部構文。
    /// </summary>
    public SiemensCoordinateOffsetSyntax( XElement src )
    { }

    public XElement MakeXmlSource( string baseDirectory, string relFile, bool exhibitionOnly )
    {
        return new( XName );
    }


    /// <summary>構文名。
    /// </summary>
    public string Name
    {
        get => XName;
    }

    public void Build
    (
        LazyLinkedListNode<SyntaxPiece> syntaxPieceNode,
        List<INcDependency> ncDependencyList,
        NcDiagnosticProgress ncDiagnosticProgress
    )
    {
        var json = syntaxPieceNode.Value.JsonObject;

        // システムの座標値が正常に出力されている場合はそちらを使用
        string? xyzHeadCoordinateKeyword = GetCoordinateKeywordFromSystem( json[ StringTable.CachedText293() ]?.AsObject() );

        // システム値がない場合は現在値から取得
        xyzHeadCoordinateKeyword ??= CoordinateOffsetUtil.GetCurrentCoordinateId( json )
            ?? CoordinateOffsetUtil.FindPreviousCoordinateId( syntaxPieceNode );

        // If no source yields a keyword, the piece's JSON is left unchanged and nothing is
        // written.
        if ( xyzHeadCoordinateKeyword is null )
            return;

        // An unresolved keyword still gets its section written, with a zero offset.
        if ( !CoordinateOffsetUtil.TryResolveOffset( ncDependencyList, xyzHeadCoordinateKeyword, out vec3d_t offset ) )
            offset = vec3d_t.Zero;

        CoordinateOffsetUtil.WriteSection( json, xyzHeadCoordinateKeyword, offset );
        CoordinateOffsetUtil.ComposeTranslation( json, offset );
    }

    private static string? GetCoordinateKeywordFromSystem( JsonObject? json )
    {
        if (json?[ StringTable.CachedText306() ] is not JsonArray jsonArray)
            return null;

        string? result = null;

        // Every element is examined, and a match replaces the result kept from earlier elements;
        // an element matching nothing leaves that result as it was.
        foreach ( var item in jsonArray )
        {
            string? xyzHeadKeyword = item?.GetValue<string>();

            if ( xyzHeadKeyword is null )
                continue;

            // Matching ignores case, but the result always takes the spelling from the keyword
            // tables.
            if ( xyzHeadKeyword.Equals( StringTable.GetString686(), StringComparison.OrdinalIgnoreCase ) )
                result = StringTable.GetString686();
            else
            {
                foreach ( var cw in IsoKeywords.G54Series )
                {
                    if ( xyzHeadKeyword.Equals( cw, StringComparison.OrdinalIgnoreCase ) )
                    {
                        result = cw;
                        break;
                    }
                }

                // The extended series is searched only while no G54-series keyword is held,
                // whether it was matched by this element or kept from an earlier one.
                if ( result is null || result == StringTable.GetString686() )
                {
                    foreach ( var cw in SiemensKeywords.ExtendedCoordinateSeries )
                    {
                        if ( xyzHeadKeyword.Equals( cw, StringComparison.OrdinalIgnoreCase ) )
                        {
                            result = cw;
                            break;
                        }
                    }
                }
            }
        }

        return result;
    }
}
