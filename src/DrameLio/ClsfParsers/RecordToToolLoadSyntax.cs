using App.Localization;
using App.Motion;
using Hi.Common.Collections;
using Hi.Common.Messages;
using Hi.Common.XmlUtils;
using Hi.NcParsers;
using Hi.NcParsers.Dependencys;
using Hi.NcParsers.Syntaxs;
using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;
using System.Xml.Linq;

namespace DrameLio.ClsfParsers;

/// <summary>
/// Tool records: the tool-data record becomes the tool definition and the load record the tool call,
/// under the keys <see cref="ClsfToolBuildSemantic"/> and the tooling semantic read.
/// </summary>
public class RecordToToolLoadSyntax : ISituNcSyntax
{
    public static void Reg( XFactory? factory = null )
    {
        factory ??= XFactory.Default;
        factory.Generators.TryAdd( XName, ( element, baseDirectory, relFile, progress, args ) => new RecordToToolLoadSyntax() );
    }
    public static string XName => @"RecordToToolLoad";


    public XElement MakeXmlSource( string baseDirectory, string relFile, bool exhibitionOnly )
    {
        return new XElement( XName );
    }

    public string Name => XName;

    public void Build( LazyLinkedListNode<SyntaxPiece> syntaxPieceNode, List<INcDependency> ncDependencyList, NcDiagnosticProgress ncDiagnosticProgress )
    {
        var aJsonObject = syntaxPieceNode.Value.JsonObject;
        var aValueObject = JsonNodeExtensions.GetChildObject( aJsonObject );
        // 'LOAD/TOOL,3' gives the command 'LOAD', 'LOAD, TOOL/3' the command 'LOAD TOOL'.
        var command = JsonNodeExtensions.GetString( aValueObject )?.Split( ' ' )[ 0 ];
        bool isLoad = String.Equals( command, Common.ToolLoad, StringComparison.OrdinalIgnoreCase );
        if (!isLoad && !String.Equals( command, Common.ToolData, StringComparison.OrdinalIgnoreCase ))
        {
            return;
        }

        // The numeric operands in order; words (TOOL, MILL) are skipped.
        var tailArray = JsonNodeExtensions.GetOrCreateArray( aValueObject );
        var numbers = new List<double>();
        for (int aOperandIndex = 0; aOperandIndex < tailArray.Count; aOperandIndex++)
        {
            if (JsonNodeExtensions.TryGetDouble( tailArray, aOperandIndex, out var aNumber ))
            {
                numbers.Add( aNumber );
            }
        }
        // A record with no number is left to the cleanup, which reports it.
        if (numbers.Count == 0)
        {
            return;
        }

        if (isLoad)
        {
            // A loaded tool is required: the tool build makes it from the tool data when the house lacks it.
            aJsonObject[ StringTable.CachedString793() ] = new JsonObject
            {
                [ StringTable.CachedString820() ] = ( int ) numbers[ 0 ],
                [ StringTable.CachedString794() ] = true
            };
        }
        else
        {
            // Diameter, corner radius, length (as flute height), taper and tip angle in degrees, then
            // the corner centre (ring radius, Rz) when given.
            string[] toolDataKeys = [ StringTable.CachedText327(), StringTable.CachedString2887(), StringTable.CachedText319(),
                StringTable.CachedString2889(), StringTable.CachedString2888(), StringTable.CachedString2890(), StringTable.CachedString2891() ];
            var toolDataJsonObject = new JsonObject();
            for (int i = 0; i < Math.Min( numbers.Count, toolDataKeys.Length ); i++)
            {
                toolDataJsonObject[ toolDataKeys[ i ] ] = numbers[ i ];
            }
            aJsonObject[ StringTable.CachedText215() ] = toolDataJsonObject;
        }
        JsonNodeExtensions.RemoveChild( aJsonObject );
    }

}
