/*
 * Turns a record statement's operands into a spindle setting. Build checks that the child value's
 * kind is Common.Record, then scans its operand array for a speed, a stop token and a direction
 * token. It writes a Spindle object with Speed and Direction onto the syntax piece. A stop request
 * outranks everything else, and a missing speed logs a validation warning instead of writing
 * Spindle. Reg lets an XFactory create this syntax from an element named XName, and MakeXmlSource
 * writes that same element back.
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
using System.Text.Json.Nodes;
using System.Xml.Linq;

namespace DrameLio.ClsfParsers;

/// <summary>
/// 记录行内的主轴控制解析。
/// <para>
/// 从记录行的操作数中取得主轴转速、旋向及停机指令，并写入主轴项。
/// </para>
/// </summary>
public class RecordToSpindleSyntax : ISituNcSyntax
{
    /// <summary>
    /// TryAdd keeps any generator already registered under XName, so calling Reg again does not
    /// replace it; a null factory falls back to XFactory.Default.
    /// </summary>
    public static void Reg( XFactory? factory = null )
    {
        factory ??= XFactory.Default;
        factory.Generators.TryAdd( XName, ( element, baseDirectory, relFile, progress, args ) => new RecordToSpindleSyntax() );
    }
    public static string XName => @"RecordToSpindle";


    public XElement MakeXmlSource( string baseDirectory, string relFile, bool exhibitionOnly )
    {
        return new XElement( XName );
    }

    public string Name => XName;

    public void Build( LazyLinkedListNode<SyntaxPiece> syntaxPieceNode, List<INcDependency> ncDependencyList, NcDiagnosticProgress ncDiagnosticProgress )
    {
        var aJsonObject = syntaxPieceNode.Value.JsonObject;
        var aValueObject = JsonNodeExtensions.GetChildObject( aJsonObject );
        // The kind comparison ignores case; any other kind returns here without writing Spindle or
        // calling RemoveChild.
        if (!String.Equals( JsonNodeExtensions.GetString( aValueObject ), Common.Record, StringComparison.OrdinalIgnoreCase ))
        {
            return;
        }

        var tailArray = JsonNodeExtensions.GetOrCreateArray( aValueObject );

        double? spindleSpeedRpm = null;
        bool spindleDirectionCCw = false;
        bool spindleStopRequested = false;
        for (int aOperandIndex = 0; aOperandIndex < tailArray.Count; aOperandIndex++)
        {
            // Only the first numeric operand becomes the speed; once it is set, later operands go
            // on to the token checks.
            if (spindleSpeedRpm is null &&
                JsonNodeExtensions.TryGetDouble( tailArray, aOperandIndex, out var aSpeed ))
            {
                spindleSpeedRpm = aSpeed;
                continue;
            }
            var token = JsonNodeExtensions.GetStringAt( tailArray, aOperandIndex )?.Trim();
            if (token is null)
            {
                continue;
            }
            if (token == Common.M5)
            {
                spindleStopRequested = true;
                continue;
            }
            // This is a substring match, so any token containing Common.CounterClockWise sets the
            // direction; without one the direction stays clockwise.
            if (token.Contains( Common.CounterClockWise ))
            {
                spindleDirectionCCw = true;
            }
        }

        // 检查数据：

        if (spindleStopRequested)
        {
            // 停机：
            aJsonObject[ Common.Spindle ] = new JsonObject
            {
                [ Common.Speed ]     = 0,
                [ Common.Direction ] = SpindleDirection.Stop.ToString()
            };
            JsonNodeExtensions.RemoveChild( aJsonObject );
            return;
        }
        // This is reached only when there is no stop token. For example, operands holding only a
        // direction token leave the speed null, so a warning is logged and no Spindle is written.
        if (spindleSpeedRpm is null)
        {
            ncDiagnosticProgress.ValidationWarningFmt(
                syntaxPieceNode.Value,
                Common.ValidationObjectKey,
                $"Mch00Issue802537124 RECORD TO SPINDLE requires a speed operand, actual operand count is {tailArray.Count}." );
            JsonNodeExtensions.RemoveChild( aJsonObject );
            return;
        }

        // Example: operands [1200, a token containing Common.CounterClockWise] give Speed 1200 and
        // Direction CounterClockWise.
        aJsonObject[ Common.Spindle ] = new JsonObject
        {
            [ Common.Speed ]     = spindleSpeedRpm.Value,
            [ Common.Direction ] = ( spindleDirectionCCw ? SpindleDirection.CounterClockWise : SpindleDirection.ClockWise ).ToString()
        };
        JsonNodeExtensions.RemoveChild( aJsonObject );
    }

}
