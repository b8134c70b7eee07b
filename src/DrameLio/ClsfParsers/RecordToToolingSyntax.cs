/*
 * Parses tool-path and GOTO record statements into structured JSON on the syntax piece. Build
 * reads the child value's kind and sends ToolPath records to BuildToolPath, which writes a CutPos
 * object with the origin, the normal and optional offsets. It sends GotoS records to BuildGotoS,
 * which writes Point and Helix objects carrying a truncated feed value. BuildGotoS also flags
 * whether that feed differs from the one found by walking back through the earlier nodes of the
 * linked list. Reg lets an XFactory create this syntax from an element named XName.
 */
using App.Motion;
using Hi.Common.Collections;
using Hi.Common.Messages;
using Hi.Common.XmlUtils;
using Hi.NcParsers;
using Hi.NcParsers.Dependencys;
using Hi.NcParsers.Syntaxs;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Xml.Linq;

namespace DrameLio.ClsfParsers;

/// <summary>
/// 记录语句中刀具路径与 GOTO 语义的解析，涉及“Mch00”的记录语句。
/// </summary>
public class RecordToToolingSyntax : ISituNcSyntax
{
    #region 公共

    /// <summary>
    /// 加工偏置的记录项名称。
    /// </summary>
    public const string OffsetXKey = @"OffsetX";
    public const string OffsetYKey = @"OffsetY";
    public const string OffsetZKey = @"OffsetZ";

    /// <summary>
    /// TryAdd leaves an existing generator under XName untouched; a null factory falls back to
    /// XFactory.Default.
    /// </summary>
    public static void Reg( XFactory? factory = null )
    {
        factory ??= XFactory.Default;
        factory.Generators.TryAdd( XName, ( element, baseDirectory, relFile, progress, args ) => new RecordToToolingSyntax() );
    }
    public static string XName => @"RecordToTooling";
    
    public XElement MakeXmlSource( string baseDirectory, string relFile, bool exhibitionOnly )
    {
        return new XElement( XName );
    }
    
    public string Name => XName;

    /// <summary>
    /// Kinds are compared with ordinal equality; a kind other than ToolPath or GotoS leaves the
    /// piece unchanged and does not call RemoveChild.
    /// </summary>
    public void Build( LazyLinkedListNode<SyntaxPiece> syntaxPieceNode, List<INcDependency> ncDependencyList, NcDiagnosticProgress ncDiagnosticProgress )
    {
        var aJsonObject = JsonNodeExtensions.GetChildObject( syntaxPieceNode.Value.JsonObject );
        var kind        = JsonNodeExtensions.GetString( aJsonObject );
        if (kind == Common.ToolPath)
        {
            // 记录语句项：
            BuildToolPath( syntaxPieceNode, aJsonObject, ncDiagnosticProgress );
            return;
        }
        if (kind == Common.GotoS)
        {
            // 记录语句项：
            BuildGotoS( syntaxPieceNode, aJsonObject, ncDiagnosticProgress );
            return;
        }
    }

    private void BuildToolPath( LazyLinkedListNode<SyntaxPiece> syntaxPieceNode, JsonObject aJsonObject, NcDiagnosticProgress ncDiagnosticProgress )
    {
        var aSyntaxPieceJsonObject = syntaxPieceNode.Value.JsonObject;
        var info1Array             = JsonNodeExtensions.GetOrCreateArray( aJsonObject );

        var text = JsonNodeExtensions.GetStringAt( info1Array, 0 )?.Trim();
        // Index 0 must be text containing Common.ToolPath; on failure any CutPos already on the
        // piece is removed, so no stale cut position remains.
        if (text is null || !text.Contains( Common.ToolPath ))
        {
            ncDiagnosticProgress.ConfigurationWarningFmt( syntaxPieceNode.Value, Common.ConfigurationObjectKey, $"Mch00Issue625982351 Not found ToolPath text, actual text: {text}" );
            aSyntaxPieceJsonObject.Remove( Common.CutPos );
            JsonNodeExtensions.RemoveChild( aSyntaxPieceJsonObject );
            return;
        }
        // Indices 1 to 5 are required in this order: origin X, Y, Z in millimetres, then normal X
        // and Y. The warning reports the count of operands after the leading text.
        if (!JsonNodeExtensions.TryGetDouble( info1Array, 1, out var originX_mm ) ||
            !JsonNodeExtensions.TryGetDouble( info1Array, 2, out var originY_mm ) ||
            !JsonNodeExtensions.TryGetDouble( info1Array, 3, out var originZ_mm ) ||
            !JsonNodeExtensions.TryGetDouble( info1Array, 4, out var normalX ) ||
            !JsonNodeExtensions.TryGetDouble( info1Array, 5, out var normalY ))
        {
            ncDiagnosticProgress.ValidationWarningFmt( syntaxPieceNode.Value, Common.ValidationObjectKey, $"Mch00Issue958156321 Incomplete data of cut position, actual data: {info1Array.Count-1}" );
            aSyntaxPieceJsonObject.Remove( Common.CutPos );
            JsonNodeExtensions.RemoveChild( aSyntaxPieceJsonObject );
            return;
        }

        var cutPosJsonObject = new JsonObject
        {
            [ Common.OriginX_mm ] = originX_mm,
            [ Common.OriginY_mm ] = originY_mm,
            [ Common.OriginZ_mm ] = originZ_mm,
            [ Common.NormalX ]    = normalX,
            [ Common.NormalY ]    = normalY,
        };
        // Offsets need both indices 6 and 7, hence Count > 7. An 8-item array with numbers there
        // adds OffsetX and OffsetY, while a 7-item array skips them even if index 6 is numeric.
        if (info1Array.Count > 7 &&
            JsonNodeExtensions.TryGetDouble( info1Array, 6, out var offsetX_mm ) &&
            JsonNodeExtensions.TryGetDouble( info1Array, 7, out var offsetY_mm ))
        {
            cutPosJsonObject[ OffsetXKey ] = offsetX_mm;
            cutPosJsonObject[ OffsetYKey ] = offsetY_mm;
        }
        aSyntaxPieceJsonObject[ Common.CutPos ] = cutPosJsonObject;
        JsonNodeExtensions.RemoveChild( aSyntaxPieceJsonObject );
    }

    private void BuildGotoS( LazyLinkedListNode<SyntaxPiece> syntaxPieceNode, JsonObject aJsonObject, NcDiagnosticProgress ncDiagnosticProgress )
    {
        var aSyntaxPieceJsonObject = syntaxPieceNode.Value.JsonObject;
        var info1Array             = JsonNodeExtensions.GetOrCreateArray( aJsonObject );

        // The feed value is the operand right after the first Common.Star entry; a missing star or
        // a non-numeric value after it logs a warning and writes no Point.
        var actualCount = JsonNodeExtensions.IndexOfValue( info1Array, Common.Star );
        if (actualCount < 0 ||
            !JsonNodeExtensions.TryGetDouble( info1Array, actualCount + 1, out var actual ))
        {
            ncDiagnosticProgress.ValidationWarning( syntaxPieceNode.Value, Common.ValidationObjectKey, Common.Mch00Issue326651982ActualKey );
            JsonNodeExtensions.RemoveChild( aSyntaxPieceJsonObject );
            return;
        }

        // The cast truncates toward zero, so 3.9 becomes 3. A null previous feed never equals fed,
        // so a GOTO with no earlier feed sets GotoS_SC to true. A previous feed of 100 with a
        // current feed of 100 gives false.
        var fed         = ( int ) actual;
        var previousFed = FindPreviousFed( syntaxPieceNode );
        var pointJsonObject = new JsonObject
        {
            [ Common.Fsd ]      = fed,
            [ Common.GotoS_SC ] = previousFed != fed,
            [ Common.Kind ]     = Common.GotoS
        };
        // Coordinates are optional: a word that is absent, or not followed by a number, leaves its
        // key out of Point.
        SetNumberAfterWord( pointJsonObject, Common.X_mm, info1Array, Common.XWord );
        SetNumberAfterWord( pointJsonObject, Common.Y_mm, info1Array, Common.YWord );
        SetNumberAfterWord( pointJsonObject, Common.Z_mm, info1Array, Common.ZWord );
        aSyntaxPieceJsonObject[ Common.Point ] = pointJsonObject;
        aSyntaxPieceJsonObject[ Common.Helix ] = new JsonObject
        {
            [ Common.Fsd ] = fed,
        };
        JsonNodeExtensions.RemoveChild( aSyntaxPieceJsonObject );
    }

    private static void SetNumberAfterWord( JsonObject target, string key, JsonArray array, string word )
    {
        // Only the first occurrence of the word is used, and the value must be the element
        // directly after it.
        var wordIndex = JsonNodeExtensions.IndexOfValue( array, word );
        if (wordIndex >= 0 &&
            JsonNodeExtensions.TryGetDouble( array, wordIndex + 1, out var value ))
        {
            target[ key ] = value;
        }
    }

    private static int? FindPreviousFed( LazyLinkedListNode<SyntaxPiece> syntaxPieceNode )
    {
        // Walks back to the nearest earlier piece whose Point has Fsd, skipping pieces without
        // one, and reads that value as an int, matching the int that BuildGotoS stores.
        for (var cur = syntaxPieceNode.Previous; cur != null; cur = cur.Previous)
        {
            var aPointJsonObject = cur.Value.JsonObject[ Common.Point ]?.AsObject();
            var fedNode          = aPointJsonObject?[ Common.Fsd ];
            if (fedNode != null)
            {
                return fedNode.GetValue<int>();
            }
        }
        // Null means no earlier feed was found, which BuildGotoS treats as a feed change.
        return null;
    }

    #endregion
}
