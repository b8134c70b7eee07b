/*
 * Handles the program header block. It appends the program name to the current block's list entry
 * and, when the header action is unload, writes a transform-and-unload mode entry at the top level
 * of the line. In both cases the header request is then removed and empty containers are pruned.
 * Lines without a header object are left unchanged.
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
/// プログラム冒頭構文。
/// プログラム名を記録し、アンロード指定があれば状態に書く。
/// </summary>
public class HeidenhainProgramHeaderSyntax : ISituNcSyntax
{
    #region XML
    public static void Reg( XFactory factory = default )
    {
        factory ??= XFactory.Default;
        factory.Generators.TryAdd( XName, ( _, _, _, _, _ ) => new HeidenhainProgramHeaderSyntax() );
    }

    public static string XName => StringTable.HeidenhainProgramHeaderSyntaxName();

    public HeidenhainProgramHeaderSyntax()
    {
    }

    public HeidenhainProgramHeaderSyntax( XElement src )
    {
    }

    /// <summary>XML要素への書き出し</summary>
    public XElement MakeXmlSource( string baseDirectory, string relFile, bool exhibitionOnly )
        => new( XName );

    /// <summary>構文を識別する名称(XMlキー)</summary>
    public string Name => XName;
    #endregion

    /// <inheritdoc/>
    public void Build( LazyLinkedListNode<SyntaxPiece> syntaxPieceNode, List<Dependencys.INcDependency> ncDependencyList, NcDiagnosticProgress ncDiagnosticProgress )
    {
        var json = syntaxPieceNode.Value.JsonObject;
        var cur = json[ StringTable.CachedText293() ]?.AsObject();
        // This also returns when cur is null, so the later uses of cur are reached only with a
        // current block section present.
        if ( cur?[ StringTable.ProgramHeaderKey() ] is not JsonObject fc )
            return;

        if ( fc[ StringTable.ProgramNameKey() ]?.GetValue<string>() is { } src ) {
            // The list is created on demand. A value at that key that is not an array is replaced
            // by a new array.
            var modArr = cur[ StringTable.CachedText306() ] as JsonArray;
            if ( modArr == null ) {
                modArr = new JsonArray( default( JsonNodeOptions? ) );
                cur[ StringTable.CachedText306() ] = modArr;
            }
            modArr.Add( src );
        }

        // Any object already stored at that top-level key is replaced.
        if ( fc[ StringTable.HeaderActionKey() ]?.GetValue<string>() == StringTable.UnloadText() )
            json[ StringTable.CachedText204() ] = new JsonObject {
                [ StringTable.ModeKey() ] = StringTable.TransformAndUnloadText(),
            };

        // The request is removed only after both fields are read, and pruning then drops the
        // current block section if it is left empty.
        cur.Remove( StringTable.ProgramHeaderKey() );
        SoftNcUtil.PruneEmptyEntries( json );
    }
}
