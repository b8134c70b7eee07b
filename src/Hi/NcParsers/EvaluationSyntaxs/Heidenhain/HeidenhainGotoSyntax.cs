/*
 * Turns a conditional HEIDENHAIN GOTO found in one block's JSON into a GOTO_STATEMENT record and,
 * when the condition holds, continues parsing from the target label. Build resolves the two
 * numeric operands with ResolveNumArg and decides the branch with EvalCondition. It then checks
 * the label, the file path, any CALL content, the per-label jump count and the required
 * dependencies. If a check fails, it reports a diagnostic and returns with Executed left false. On
 * success, LabelScanUtil segments the target file up to the label using LabelProbeSyntaxes, and
 * the result replaces the source of the first layer.
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using App.Localization;
using Cmd = Hi.NcParsers.ParsingSyntaxs.Heidenhain.CommandParsingStaticHelper;

namespace Hi.NcParsers.EvaluationSyntaxs.Heidenhain;

/// <summary>
/// HEIDENHAIN の条件付き GOTO。条件が成立すると飛び先の LBL 以降のブロックへ差し替える。
/// 反復回数は `HeidenhainGotoIterationDependency` で数え、
/// 上限超過・解決不能の場合は警告して skip する。
/// </summary>
public class HeidenhainGotoSyntax :
    Syntaxs.ISituNcSyntax,
    Common.XmlUtils.IMakeXmlSource
{
    #region XML読取用

    /// <summary>
    /// A null factory falls back to XFactory.Default. TryAdd keeps any generator already registered
    /// under XName rather than overwriting it.
    /// </summary>
    public static void Reg( Common.XmlUtils.XFactory? factory = null )
    {
        if( factory is null ) factory = Common.XmlUtils.XFactory.Default;

        factory.Generators.TryAdd( XName, ( src, baseDirectory, relFile, progress, arg ) =>
            new HeidenhainGotoSyntax( src, baseDirectory, progress ) );
    }

    #endregion XML読取用

    #region XML書出用

    /// <summary>
    /// The same name is the registration key, the Name value and the root element written by
    /// MakeXmlSource, so saved XML reads back through Reg.
    /// </summary>
    public static string XName => "ParsingScript.EvaluationSyntaxs.Heidenhain.GotoBlockSyntax";

    /// <summary>
    /// 飛び先の Lbl ブロック header 合致Syntax列。
    /// </summary>
    public List<Syntaxs.ISituNcSyntax> LabelProbeSyntaxes
    {
        get => this.labelProbeSyntaxes;
        set => this.labelProbeSyntaxes = value;
    }
    private List<Syntaxs.ISituNcSyntax> labelProbeSyntaxes;

    public HeidenhainGotoSyntax()
    {
        // This default list is handed to LabelScanUtil.SegmentAndSkipUntilLabel to parse candidate
        // header blocks, whose label slot the match predicate in Build then reads.
        this.labelProbeSyntaxes =
        [
            new ParsingSyntaxs.Heidenhain.HeidenhainTildeTrimSyntax(),
            new ParsingSyntaxs.CommentSyntaxs.TailCommentSyntax( "//" ),
            new ParsingSyntaxs.HeadIndexSyntax( "[0-9]+" ),
            new ParsingSyntaxs.Heidenhain.HeidenhainLblSyntax(),
        ];
    }

    /// <summary>
    /// Begins with the default probe list through this(). A null src or an absent
    /// LabelProbeSyntaxes element keeps those defaults; otherwise the list is rebuilt from the
    /// child elements.
    /// </summary>
    public HeidenhainGotoSyntax(
        System.Xml.Linq.XElement? src,
        string baseDirectory,
        System.IProgress<Common.Messages.IMessage>? progress )
        : this()
    {
        if( src is null ) return;

        var e = src.Element( "LabelProbeSyntaxes" );
        if( e is not null )
            this.LabelProbeSyntaxes = Common.XmlUtils.XFactory.GenListSkippingUnloadable<Syntaxs.ISituNcSyntax>(
                e.Elements(), baseDirectory, progress );
    }

    public System.Xml.Linq.XElement MakeXmlSource(
        string baseDirectory,
        string relFile,
        bool exhibitionOnly )
    {
        // XElement ignores null content, so a null list or null entries simply produce no child
        // elements.
        return new System.Xml.Linq.XElement( XName,
            new System.Xml.Linq.XElement( "LabelProbeSyntaxes",
                this.LabelProbeSyntaxes?.Select( x => x?.MakeXmlSource( baseDirectory, relFile, exhibitionOnly ) ) ) );
    }

    #endregion XML書出用

    public string Name => XName;

    public void Build(
        Common.Collections.LazyLinkedListNode<Syntaxs.SyntaxPiece> syntaxPieceNode,
        List<Dependencys.INcDependency>? ncDependencyList,
        NcDiagnosticProgress? ncDiagnosticProgress )
    {
        var jsonObject = syntaxPieceNode.Value.JsonObject;
        var root = SoftNcUtil.GetNestedObject( jsonObject );

        // Blocks without a command object are left untouched; this check is also what makes the
        // root! dereference below valid.
        var gotoSrc = root?[ Cmd.CommandSyntax ] as JsonObject;
        if( gotoSrc is null ) return;

        var piece = syntaxPieceNode.Value;
        var stickedLabelTo = gotoSrc[ "Dst" ]?.GetValue<string>();
        var kindStr = gotoSrc[ Cmd.ControlKind ]?.GetValue<string>();
        // The argument text (the jump label) is taken as a string from the parsed value when
        // possible, otherwise from the raw slot.
        var argStr = ResolveArgText( gotoSrc[ Cmd.UseDynArg ], jsonObject );

        // Each operand yields a numeric value for the decision and a display text for messages;
        // the display text prefers the raw source text.
        var resolvedRaw = ResolveNumArg( gotoSrc[ Cmd.Target ], jsonObject, Cmd.Target );
        var resolvedDouble = resolvedRaw.Value;
        var resolvedText = resolvedRaw.Text;
        var maxIterationsRaw = ResolveNumArg( gotoSrc[ Cmd.Arg0 ], jsonObject, Cmd.Arg0 );
        var maxIterations = maxIterationsRaw.Value;
        var maxIterStr = maxIterationsRaw.Text;

        // The command is removed before any decision is made, so even an undetermined or false
        // GOTO leaves only the carrier in the block.
        root!.Remove( Cmd.CommandSyntax );
        SoftNcUtil.PruneEmptyEntries( jsonObject );

        bool? decision;
        // The decision is null whenever either operand did not resolve to a finite number, for
        // example when Target holds an unevaluated string.
        if( resolvedDouble is not null && maxIterations is not null )
            decision = EvalCondition( kindStr, resolvedDouble.Value, maxIterations.Value );
        else
            decision = null;

        // Executed stays false on every early return and is set true only after the layer source
        // has been replaced.
        var carrier = new JsonObject
        {
            [ "Dst" ] = stickedLabelTo,
            [ "Kind" ] = kindStr,
            [ "Arg" ] = argStr,
            [ "Decision" ] = decision,
            [ "Executed" ] = false,
        };
        jsonObject[ "GOTO_STATEMENT" ] = carrier;

        // 診断メッセージ用の整形済み条件式全体。
        var text = $"{stickedLabelTo}{StringTable.GotoTextSeparator0()}{resolvedText}{StringTable.GotoTextSeparator1()}{kindStr}{StringTable.GotoTextSeparator1()}{maxIterStr}{StringTable.GotoTextSeparator2()}{argStr}";

        // An undetermined condition is reported as unsupported and never jumps.
        if( decision is null )
        {
            ncDiagnosticProgress?.UnsupportedWarningFmt( piece,
                StringTable.GotoUndeterminedWarningId(),
                FormattableStringFactory.Create( StringTable.GotoUndeterminedWarningFormat(), text ), null );
            return;
        }
        // 条件不成立は単なるスキップ。
        if( decision == false )
            return;

        // The label is normalized with the same helper the header predicate uses below, so both
        // sides are compared in one form.
        var targetLabel = HeidenhainSubProgramCallSyntax.NormalizeFileToken( argStr );
        if( string.IsNullOrEmpty( targetLabel ) )
        {
            ncDiagnosticProgress?.UnsupportedWarningFmt( piece,
                StringTable.GotoEmptyLabelWarningId(),
                FormattableStringFactory.Create( StringTable.GotoEmptyLabelWarningFormat(), text ), null );
            return;
        }
        // A jump to the reserved label is rejected as a validation warning rather than searched
        // for.
        if( targetLabel == StringTable.ReservedLabel() )
        {
            ncDiagnosticProgress?.ValidationWarningFmt( piece,
                StringTable.GotoReservedLabelWarningId(),
                FormattableStringFactory.Create( StringTable.GotoReservedLabelWarningFormat(), text ), null );
            return;
        }

        // The current sentence's file path serves both as the iteration key and as the file to
        // search for the label.
        var filePath = piece.Sentence?.FilePath;
        if( string.IsNullOrEmpty( filePath ) )
        {
            ncDiagnosticProgress?.ConfigurationErrorFmt( piece,
                StringTable.GotoMissingFilePathErrorId(),
                FormattableStringFactory.Create( StringTable.GotoMissingFilePathErrorFormat(), text ), null );
            return;
        }

        // CALL 情報を含むブロックは扱わず warn + skip する。
        if( ContainsCallToken( jsonObject ) )
        {
            ncDiagnosticProgress?.UnsupportedWarningFmt( piece,
                StringTable.GotoCallTokenWarningId(),
                FormattableStringFactory.Create( StringTable.GotoCallTokenWarningFormat(), text ), null );
            return;
        }

        // 同一ファイル・同一ラベルへの反復回数を数え、上限超過でハードループを防ぐ。
        var ith = ncDependencyList?.OfType<Dependencys.Heidenhain.HeidenhainGotoIterationDependency>().FirstOrDefault();
        if( ith is not null )
        {
            // The count is stored before the limit check, so rejected attempts also accumulate.
            // With MaxIterationsPerLabel 3, the fourth jump to the same file and label reaches 4 >
            // 3 and is skipped. Without this dependency, no limit applies.
            var key = (filePath, targetLabel);
            ith.CountByLabel.TryGetValue( key, out int cnt );
            cnt++;
            ith.CountByLabel[ key ] = cnt;
            if( cnt > ith.MaxIterationsPerLabel )
            {
                ncDiagnosticProgress?.UnsupportedWarningFmt( piece,
                    StringTable.GotoIterationLimitWarningId(),
                    FormattableStringFactory.Create( StringTable.GotoIterationLimitWarningFormat(),
                        text, filePath, ith.MaxIterationsPerLabel,
                        StringTable.IterationLimitHint0(), StringTable.IterationLimitHint1() ), null );
                return;
            }
        }

        var segmenter = ncDependencyList?.OfType<Dependencys.SystemWired.SegmenterDependency>().FirstOrDefault()?.Segmenter;
        var layers = ncDependencyList?.OfType<Dependencys.SystemWired.SyntaxPieceLayerDependency>().FirstOrDefault()?.Layers;
        var counterDependency = ncDependencyList?.OfType<Dependencys.SystemWired.FileIndexCounterDependency>().FirstOrDefault();
        var projectFolderDependency = ncDependencyList?.OfType<Dependencys.SystemWired.ProjectFolderDependency>().FirstOrDefault();

        // Segmenter, a non-empty layer list and the file counter are required; the project folder
        // dependency is optional and only supplies a base directory.
        if( segmenter is null || layers is null || layers.Count == 0 || counterDependency is null )
        {
            ncDiagnosticProgress?.ConfigurationErrorFmt( piece,
                StringTable.GotoMissingDependencyErrorId(),
                FormattableStringFactory.Create( StringTable.GotoMissingDependencyErrorFormat(),
                    text,
                    StringTable.SegmenterDependencyName(),
                    StringTable.SyntaxPieceLayerDependencyName(),
                    StringTable.FileIndexCounterDependencyName() ), null );
            return;
        }

        // On failure, the error reports both the unresolved path and the base directory that was
        // tried.
        if( !LabelScanUtil.TryResolveSourcePath(
                ncDependencyList, filePath, projectFolderDependency?.BaseDirectory,
                piece, ncDiagnosticProgress,
                out var resolvedFilePath ) )
        {
            ncDiagnosticProgress?.ConfigurationErrorFmt( piece,
                StringTable.GotoTargetFileErrorId(),
                FormattableStringFactory.Create( StringTable.GotoTargetFileErrorFormat(),
                    text, filePath, projectFolderDependency?.BaseDirectory ), null );
            return;
        }

        // A fresh file serial is taken from the counter for the segmented target before the scan
        // runs.
        int targetFileSerial = counterDependency.Allocate();
        var replaced = LabelScanUtil.SegmentAndSkipUntilLabel(
            segmenter,
            ncDependencyList,
            resolvedFilePath,
            filePath,
            targetFileSerial,
            layers[ 0 ].Last!.Value.SentenceIndex + 1,
            this.LabelProbeSyntaxes,
            header => HeidenhainSubProgramCallSyntax.NormalizeFileToken(
                SoftNcUtil.GetNestedObject( header )?[ StringTable.LabelSlotKey() ]?.AsObject()?[ StringTable.LabelNameKey() ]?.GetValue<string>() ) == targetLabel,
            ncDiagnosticProgress );

        if( replaced is null )
        {
            ncDiagnosticProgress?.UnsupportedErrorFmt( piece,
                StringTable.GotoTargetBodyErrorId(),
                FormattableStringFactory.Create( StringTable.GotoTargetBodyErrorFormat(), text, targetLabel, filePath ), null );
            return;
        }

        // Parsing continues from the replaced source of the first layer, which begins at the
        // matched label.
        layers[ 0 ].ReplaceSource( replaced );

        carrier[ "Executed" ] = true;
    }

    /// <summary>
    /// Kind と 解決済みの数値 から 分岐の真偽を返す。
    /// </summary>
    private static bool EvalCondition( string? kind, double argVal, double maxIter )
    {
        // With argVal 3 and maxIter 5, the first three kinds give false, true and false. Any other
        // kind, including null, falls through to less-than and gives true.
        if( kind == StringTable.CachedString747() )
            return argVal == maxIter;
        if( kind == StringTable.CachedString748() )
            return argVal != maxIter;
        if( kind == StringTable.CachedString750() )
            return argVal > maxIter;
        return argVal < maxIter;
    }

    /// <summary>
    /// Arg から引数文字列を得る。文字列でなければ元テキスト側の値を使う。
    /// </summary>
    private static string? ResolveArgText( JsonNode? arg, JsonObject jsonObject )
    {
        // Only a string value is taken directly; numbers or other nodes fall back to the raw
        // slot's text.
        if( arg is JsonValue value && value.TryGetValue<string>( out var argText ) )
            return argText;
        return jsonObject[ StringTable.RawSlotKey() ]?[ Cmd.CommandSyntax ]?[ Cmd.UseDynArg ]?.GetValue<string>();
    }

    /// <summary>
    /// 数値引数から解決値と表示用文字列を得る。
    /// 解決できない・有限でない場合の値は null とする。
    /// </summary>
    private static (double? Value, string? Text) ResolveNumArg( JsonNode? src, JsonObject jsonObject, string key )
    {
        var rawText = jsonObject[ StringTable.RawSlotKey() ]?[ Cmd.CommandSyntax ]?[ key ]?.GetValue<string>();
        if( src is not JsonValue value )
            return (null, rawText ?? StringTable.UnresolvedValueText());

        // The checks run in order int, long, double, string. A JSON 2.5 fails int and long and
        // resolves at double, with text from the raw slot or else "2.5".
        if( value.TryGetValue<int>( out var intValue ) )
            return (intValue, rawText ?? intValue.ToString( CultureInfo.InvariantCulture ));
        if( value.TryGetValue<long>( out var longValue ) )
            return (longValue, rawText ?? longValue.ToString( CultureInfo.InvariantCulture ));
        if( value.TryGetValue<double>( out var doubleValue ) )
            return (double.IsFinite( doubleValue ) ? doubleValue : null, rawText ?? doubleValue.ToString( CultureInfo.InvariantCulture ));
        if( value.TryGetValue<string>( out var stringValue ) )
            return (null, stringValue);

        return (null, rawText ?? StringTable.UnresolvedValueText());
    }

    /// <summary>
    /// ブロックが CALL 情報を含むか。
    /// </summary>
    private static bool ContainsCallToken( JsonObject jsonObject )
    {
        // A non-empty call list or any call entry under the second slot marks the block as
        // carrying CALL information.
        if( jsonObject[ StringTable.CallSlotKey() ]?[ StringTable.CallListKey() ] is JsonArray calls && calls.Count > 0 )
            return true;
        return jsonObject[ StringTable.CachedString855() ]?[ StringTable.CallEntryKey() ] != null;
    }
}
