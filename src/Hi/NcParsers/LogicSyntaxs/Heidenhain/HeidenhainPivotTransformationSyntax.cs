/*
 * Decides for each line whether a pivot transformation must be composed, then fills in program
 * coordinates. Build composes a pivot entry only when the tilt mode is set and not off, when the
 * RTCP section's mode is an RTCP term, or when a dynamic transformation entry exists. Program XYZ
 * completion runs on every line, whatever that decision was.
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
/// ピボット変換の構文。
/// <para>
/// 傾斜モード・RTCP・動的変換のいずれかがある行でピボット変換を合成し、
/// その後プログラム座標を補完する。
/// </para>
/// </summary>
public class HeidenhainPivotTransformationSyntax : ISituNcSyntax
{
    #region XML
    /// <summary>
    /// Registers a parameterless generator under XName. An existing registration for that name is
    /// kept.
    /// </summary>
    public static void Reg( XFactory factory = default )
    {
        factory ??= XFactory.Default;
        factory.Generators.TryAdd( XName, ( _, _, _, _, _ ) => new HeidenhainPivotTransformationSyntax() );
    }

    public static string XName => StringTable.HeidenhainPivotTransformationSyntaxName();

    public XElement MakeXmlSource( string baseDirectory, string relFile, bool exhibitionOnly )
        => new( XName );

    public HeidenhainPivotTransformationSyntax()
    {
    }

    public HeidenhainPivotTransformationSyntax( XElement src )
    {
    }

    public string Name => XName;
    #endregion

    /// <inheritdoc/>
    public void Build( LazyLinkedListNode<SyntaxPiece> syntaxPieceNode, List<Dependencys.INcDependency> ncDependencyList, NcDiagnosticProgress ncDiagnosticProgress )
    {
        var json = syntaxPieceNode.Value.JsonObject;

        // The check only decides whether composition runs. The completion step below runs in
        // either case.
        if ( RequestsPivotComposition( json ) )
            PivotTransformUtil.ComposePivotEntry( syntaxPieceNode, json, ncDependencyList );

        ProgramXyzUtil.CompleteMcFirstProgramXyz( syntaxPieceNode );
    }

    private static bool RequestsPivotComposition( JsonObject json )
    {
        // A null mode means no tilt state, and it does not trigger composition. Only a mode other
        // than off does.
        var mode = TiltTransformUtil.GetCurrentMode( json );
        if ( mode != null && mode != StringTable.TiltModeOffText() )
            return true;

        var rtcpSection = json[ StringTable.RtcpSectionKey() ]?.AsObject();
        // IsRtcpTerm receives null when the RTCP section or its mode is absent.
        if ( HeidenhainRtcpSyntax.IsRtcpTerm( rtcpSection?[ StringTable.ModeKey() ]?.GetValue<string>() ) )
            return true;

        // This is the last trigger, checked only when neither tilt nor RTCP applies.
        return TransformationUtil.HasDynamicEntry( json );
    }
}
