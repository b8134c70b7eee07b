/*
 * Converts the radius compensation flags of the current block. RL or RR becomes a left or right
 * cutter compensation object that carries the tool number found by walking back to the nearest
 * tool call. R0 appends a cancel entry to the block's list. The flags themselves are removed in
 * every case, and empty containers are pruned afterwards.
 */
using Hi.NcParsers.Syntaxs;

using App.Localization;
using Hi.Common.Collections;
using Hi.Common.Messages;
using Hi.Common.XmlUtils;
using System.Collections.Generic;
using System.Xml.Linq;
using System.Text.Json.Nodes;

namespace Hi.NcParsers.LogicSyntaxs.Heidenhain;

/// <summary>
/// 半径補正構文。
/// RL / RR は直前の工具番号を添えた左右の補正状態に、R0 は補正解除に写像する。
/// </summary>
public class HeidenhainRadiusCompSyntax : ISituNcSyntax
{
    #region XML
    public static void Reg( XFactory factory = default )
    {
        factory ??= XFactory.Default;
        factory.Generators.TryAdd( XName, ( _, _, _, _, _ ) => new HeidenhainRadiusCompSyntax() );
    }

    public static string XName => StringTable.HeidenhainRadiusCompSyntaxName();

    public HeidenhainRadiusCompSyntax()
    {
    }

    public HeidenhainRadiusCompSyntax( XElement src )
    {
    }

    public XElement MakeXmlSource( string baseDirectory, string relFile, bool exhibitionOnly )
        => new( XName );

    public string Name => XName;
    #endregion

    /// <inheritdoc/>
    public void Build( LazyLinkedListNode<SyntaxPiece> syntaxPieceNode, List<Dependencys.INcDependency> ncDependencyList, NcDiagnosticProgress ncDiagnosticProgress )
    {
        var json = syntaxPieceNode.Value.JsonObject;
        var cur = json[ StringTable.CachedText293() ]?.AsObject();
        if ( cur == null ) return;

        bool hasLeft = cur[ StringTable.RadiusCompLeftKey() ] != null;
        bool hasRight = cur[ StringTable.RadiusCompRightKey() ] != null;
        bool hasOff = cur[ StringTable.RadiusCompOffKey() ] != null;
        // Lines with none of the three flags are left unchanged.
        if ( !hasLeft && !hasRight && !hasOff ) return;

        // All three flags are removed together, even when more than one is set.
        cur.Remove( StringTable.RadiusCompLeftKey() );
        cur.Remove( StringTable.RadiusCompRightKey() );
        cur.Remove( StringTable.RadiusCompOffKey() );

        // If left and right are both set, left wins. If off is set together with either of them,
        // off is ignored.
        if ( hasLeft || hasRight ) {
            var rc = new JsonObject( default( JsonNodeOptions? ) );
            // A missing tool number only raises a warning. The compensation object is still
            // written, without a tool number.
            var toolNumber = FindToolNumber( syntaxPieceNode );
            if ( toolNumber.HasValue )
                rc[ StringTable.CachedText327() ] = toolNumber.Value;
            else
                ncDiagnosticProgress?.UnsupportedWarning( syntaxPieceNode.Value, StringTable.MissingToolCode(), StringTable.MissingToolText() );
            cur[ hasLeft ? StringTable.CutterCompLeftKey() : StringTable.CutterCompRightKey() ] = rc;
        }
        else {
            // As with the header syntax, the list is created when absent or when the key holds
            // something other than an array.
            var list = cur[ StringTable.CachedText306() ] as JsonArray;
            if ( list == null ) {
                list = new JsonArray( default( JsonNodeOptions? ) );
                cur[ StringTable.CachedText306() ] = list;
            }
            list.Add( StringTable.CachedString859() );
        }
        SoftNcUtil.PruneEmptyEntries( json );
    }

    /// <summary>当該行から遡り、最も近い工具呼出の工具番号を返す。</summary>
    static int? FindToolNumber( LazyLinkedListNode<SyntaxPiece> syntaxPieceNode )
    {
        // The search starts at the line itself, so a tool call on the same line counts. For
        // example, a tool call with number 5 two lines back, and none since, yields 5.
        for ( var node = syntaxPieceNode; node is not null; node = node.Previous ) {
            var toolCall = node.Value.JsonObject[ StringTable.CachedString793() ]?.AsObject();
            if ( toolCall != null ) {
                // The nearest tool call decides the result. If its number is absent or not an
                // integer, null is returned without looking further back.
                if ( toolCall[ StringTable.CachedString820() ] is JsonValue v && v.TryGetValue<int>( out var number ) )
                    return number;
                return default;
            }
        }
        return default;
    }
}
