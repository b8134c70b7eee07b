using App.Localization;

namespace Hi.NcParsers.NcWriteback;

/// <summary>
/// 分割点挿入と patch 置換が混在する場合を担う単一合成器です。
/// 1 回のループで分割点挿入と patch 処理の両方を行います。
///
/// Single composer that handles the mixed case where splition insertion
/// and patch writeback both occur. In a single loop it performs both
/// splition insertion and patch processing.
/// </summary>
public class NcOptMixedPatchConverter
  : INcPieceConverter
{
  //========================================
  #region フィールド Fields

  private readonly NcPatchWriter _PatchWriter;
  private readonly Dictionary<int, Hi.NcOpt.NcOptSplitionPlan> _SplitionPlans;

  #endregion
  //========================================
  #region コンストラクタ Constructor

  /// <summary>
  /// <see cref="NcOptMixedPatchConverter"/> の新しいインスタンスを初期化します。
  /// Initializes a new instance of <see cref="NcOptMixedPatchConverter"/>.
  /// </summary>
  /// <param name="patchWriter">patch 置換を担う NcPatchWriter です。 The NcPatchWriter that performs the patch replacement.</param>
  /// <param name="splitionPlansBySentenceIndex">文番号に対応した分割計画です。null なら空です。 The splition plans keyed by sentence index; empty when null.</param>
  public NcOptMixedPatchConverter(
    NcPatchWriter patchWriter,
    Dictionary<int, Hi.NcOpt.NcOptSplitionPlan>? splitionPlansBySentenceIndex = null)
  {
    this._PatchWriter = patchWriter ?? throw new ArgumentNullException(StringTable.vR());
    this._SplitionPlans = splitionPlansBySentenceIndex ?? new Dictionary<int, Hi.NcOpt.NcOptSplitionPlan>();
  }

  #endregion
  //========================================
  #region プロパティ Properties

  /// <summary>
  /// patch 置換を担う NcPatchWriter を取得します。
  /// Gets the NcPatchWriter that performs the patch replacement.
  /// </summary>
  public NcPatchWriter PatchWriter
    => this._PatchWriter;

  /// <summary>
  /// 文番号に対応した分割計画を取得します。
  /// Gets the splition plans keyed by sentence index.
  /// </summary>
  public Dictionary<int, Hi.NcOpt.NcOptSplitionPlan> SplitionPlansBySentenceIndex
    => this._SplitionPlans;

  /// <summary>
  /// 変換先方言の ID を取得します。
  /// Gets the writeback target dialect identifier.
  /// </summary>
  public string TargetBrand
    => this.PatchWriter.TargetBrand;

  #endregion
  //========================================
  #region メソッド Methods

  /// <summary>
  /// 分割計画のある文はフラグメントごとに合成して出力し、それ以外の文は patch 処理に流します。
  /// Sentences with a splition plan are emitted fragment by fragment; all others go through the patch writer.
  /// </summary>
  /// <param name="syntaxPieces">変換対象の文ピース列です。 The source syntax pieces to convert.</param>
  /// <param name="dstPieceFactory">出力 DstPiece を生成する工場です。 The factory that creates output DstPieces.</param>
  /// <param name="conversionProgress">処理状況の通知先です。 The destination for process status notifications.</param>
  /// <returns>出力 DstPiece の列と変換文書を含む NcConversion を返します。 A NcConversion holding the output DstPieces and the conversion document.</returns>
  public NcConversion Convert(
    IEnumerable<Syntaxs.SyntaxPiece> syntaxPieces,
    NcDstPieceFactory dstPieceFactory,
    NcDiagnosticProgress conversionProgress)
  {
    var conversion = new NcConversion
    {
      DstFilePath = dstPieceFactory.DstFilePath,
    };

    HashSet<int>? processedEmittedGotoLines = null;
    HashSet<int>? splitionSentences = null;

    foreach (var p in syntaxPieces)
    {
      var srcSentence = p?.Sentence;
      if (srcSentence == null)
        continue;

      if (conversion.SrcFilePath == null)
        conversion.SrcFilePath = srcSentence.FilePath;

      // 分割計画があるなら分割点挿入を行い、無ければ patch 処理に流す。
      if (this.SplitionPlansBySentenceIndex.TryGetValue(p!.SentenceIndex, out var plan)
        && plan != null)
      {
        _ = (splitionSentences ??= []).Add(p.SentenceIndex);
        foreach (var fragment in plan.Fragments)
        {
          if (!fragment.IsEmitted)
            continue;
          var composedText = ComposeFragmentText(
            srcSentence.BlockText ?? "",
            plan,
            fragment,
            p!,
            conversionProgress);
          conversion.Add(p!, dstPieceFactory.Create(composedText));
        }
        continue;
      }

      {
        var composedText = this.PatchWriter.ProcessSyntaxPiece(
          p!,
          conversionProgress,
          ref processedEmittedGotoLines);
        conversion.Add(p!, dstPieceFactory.Create(composedText));
      }
    }

    this.PatchWriter.WarnProcessedEmittedGotoLines(processedEmittedGotoLines, conversionProgress);

    foreach (var sentenceIndex in this.SplitionPlansBySentenceIndex.Keys)
    {
      if (splitionSentences?.Contains(sentenceIndex) != true)
      {
        // 分割計画が指定されたが、その文が入力に存在しない場合。
        conversionProgress?.UnsupportedWarningFmt(
          "SPLITION-PLAN-SENTENCE-MISSING",
          $"NC-SPLITION-POINT (文番号={sentenceIndex}) was specified but no writeback target sentence exists.");
      }
    }

    return conversion;
  }
  
  //========================================
  #region フラグメント合成ヘルパー Fragment composition helpers

  /// <summary>
  /// 分割計画の 1 フラグメントについて、元ブロックのテキストから出力テキストを合成します。
  /// Composes the output text of one fragment of a splition plan from the source block text.
  /// </summary>
  /// <param name="srcBlockText">元ブロックのテキストです。 The source block text.</param>
  /// <param name="plan">フラグメント計画を含む分割計画です。 The splition plan holding the fragment plans.</param>
  /// <param name="fragment">合成するフラグメント計画です。 The fragment plan to compose.</param>
  /// <param name="piece">進行中の構文ピースです。 The syntax piece being processed.</param>
  /// <param name="conversionProgress">処理状況の通知先です。 The destination for process status notifications.</param>
  /// <returns>合成済みのフラグメント文字列を返します。 The composed fragment string.</returns>
  public string ComposeFragmentText(
    string srcBlockText,
    Hi.NcOpt.NcOptSplitionPlan plan,
    Hi.NcOpt.NcOptSplitionFragmentPlan fragment,
    Syntaxs.SyntaxPiece piece,
    NcDiagnosticProgress conversionProgress)
  {
    var text = srcBlockText ?? "";

    // Feedrate 書き込み/削除
    if (fragment.FeedrateOp == NcOpt.NcOptFeedrateTextOp.Write)
    {
      this._ReplaceNumberValue(
        ref text,
        "F",
        fragment.FeedrateValue_mmdmin,
        this.PatchWriter.FeedrateFormat,
        piece,
        conversionProgress);
    }
    else if (fragment.FeedrateOp == NcOpt.NcOptFeedrateTextOp.Delete)
    {
      this._ReplaceNumberValue(
        ref text,
        "F",
        double.NaN,
        this.PatchWriter.FeedrateFormat,
        piece,
        conversionProgress);
    }

    // 座標書き込み
    if (fragment.WriteProgramXyz_mm is Geom.vec3d_t xyz)
    {
      for (int i = 0; i < 3; i++)
      {
        if (!double.IsNaN(xyz.At(i)))
        {
          this._ReplaceNumberValue(
            ref text,
            ((char)('X' + i)).ToString(),
            xyz.At(i),
            this.PatchWriter.CoordinateFormat,
            piece,
            conversionProgress);
        }
      }
    }

    // ABC 回転成分書き込み
    if (fragment.WriteAbc_deg is Geom.vec3d_t abc)
    {
      for (int i = 0; i < 3; i++)
      {
        if (!double.IsNaN(abc.At(i)))
        {
          this._ReplaceNumberValue(
            ref text,
            ((char)('A' + i)).ToString(),
            abc.At(i),
            this.PatchWriter.RotaryFormat,
            piece,
            conversionProgress);
        }
      }
    }

    text = TrimStartRelocatingComment(text, this.PatchWriter.CommentSpanProvider);

    if (fragment.StripModalFlagTokens)
      plan.ApplyModalStrip(
        ref text,
        this.PatchWriter.CommentSpanProvider,
        this.PatchWriter.VarPrefix);

    if (fragment.StripComment)
      text = RemoveCommentText(text, this.PatchWriter.CommentSpanProvider);

    // ファイル先頭 F 値の付与 (NaN なら付与しない)
    if (!double.IsNaN(fragment.FileInitFeedrate_mmdmin))
    {
      this._ReplaceNumberValue(
        ref text,
        "F",
        fragment.FileInitFeedrate_mmdmin,
        this.PatchWriter.FeedrateFormat,
        piece,
        conversionProgress);
    }

    // 円弧 R ワードの削除
    if (fragment.DeleteRWord)
    {
      this._ReplaceNumberValue(
          ref text,
          this.PatchWriter.ArcRadiusTag,
          double.NaN, // Delete
          this.PatchWriter.CoordinateFormat,
          piece,
          conversionProgress);
    }

    if (fragment.ArcIjk_mm is Geom.vec3d_t ijk)
    {
      for (int i = 0; i < 3; i++)
      {
        this._ReplaceNumberValue(
          ref text,
          ((char)('I' + i)).ToString(),
          ijk.At(i),
          this.PatchWriter.CoordinateFormat,
          piece,
          conversionProgress);
      }
    }

    // 付記 (EmbeddedNote) をブロックに追記する。
    if (fragment.EmbeddedNote != null)
      text = this.PatchWriter.AppendEmbeddedNote(text, fragment.EmbeddedNote);

    return text;
  }

  /// <summary>
  /// Moves the comment text of the block to its end and trims the leading
  /// blanks of the remaining code.
  /// </summary>
  /// <param name="blockText">元ブロックのテキストです。 The source block text.</param>
  /// <param name="commentSpanProvider">コメント範囲を算出する関数です。 The function that calculates comment spans.</param>
  /// <returns>整形済みのブロックテキストを返します。 The formatted block text.</returns>
  public static string TrimStartRelocatingComment(
    string blockText,
    Func<string?, IReadOnlyList<(int, int)>?>? commentSpanProvider)
  {
    blockText ??= "";
    var spans = commentSpanProvider?.Invoke(blockText);
    if (spans == null || spans.Count == 0)
      return blockText.TrimStart();
    var mask = new bool[blockText.Length];
    foreach (var (start, len) in spans)
    {
      var end = Math.Min(blockText.Length, start + len);
      for (int i = Math.Max(0, start); i < end; i++) mask[i] = true;
    }
    var code = new System.Text.StringBuilder(blockText.Length);
    var comment = new System.Text.StringBuilder();
    for (int i = 0; i < blockText.Length; i++)
      (mask[i] ? comment : code).Append(blockText[i]);
    return code.ToString().TrimStart() + comment;
  }

  /// <summary>
  /// Removes the comment text from the block.
  /// </summary>
  /// <param name="blockText">元ブロックのテキストです。 The source block text.</param>
  /// <param name="commentSpanProvider">コメント範囲を算出する関数です。 The function that calculates comment spans.</param>
  /// <returns>整形済みのブロックテキストを返します。 The formatted block text.</returns>
  public static string RemoveCommentText(
    string blockText,
    Func<string?, IReadOnlyList<(int, int)>?>? commentSpanProvider)
  {
    blockText ??= "";
    var spans = commentSpanProvider?.Invoke(blockText);
    if (spans == null || spans.Count == 0)
      return blockText;
    var mask = new bool[blockText.Length];
    foreach (var (start, len) in spans)
    {
      var end = Math.Min(blockText.Length, start + len);
      for (int i = Math.Max(0, start); i < end; i++) mask[i] = true;
    }
    var sb = new System.Text.StringBuilder(blockText.Length);
    for (int i = 0; i < blockText.Length; i++)
    {
      if (!mask[i])
        sb.Append(blockText[i]);
    }
    return sb.ToString();
  }

  /// <summary>
  /// plan.ApplyModalStrip() でモーダルトークンを剥がし、その後コメントを除去します。
  /// Strips the modal tokens through plan.ApplyModalStrip() and then removes the comment text.
  /// </summary>
  /// <param name="srcBlockText">元ブロックのテキストです。 The source block text.</param>
  /// <param name="plan">フラグメント計画を含む分割計画です。 The splition plan holding the fragment plans.</param>
  /// <param name="commentSpanProvider">コメント範囲を算出する関数です。 The function that calculates comment spans.</param>
  /// <param name="varPrefix">変数プレフィックスです。 The variable prefix.</param>
  /// <returns>修飾トークンが剥がされたブロックテキストを返します。 The block text with modal-strip tokens removed.</returns>
  public static string StripModalTokensAndComment(
    string srcBlockText,
    Hi.NcOpt.NcOptSplitionPlan plan,
    Func<string?, IReadOnlyList<(int, int)>?>? commentSpanProvider,
    string varPrefix)
  {
    var text = srcBlockText ?? "";
    plan?.ApplyModalStrip(ref text, commentSpanProvider, varPrefix);
    return RemoveCommentText(text, commentSpanProvider);
  }

  /// <summary>
  /// ブロック内のワードの数値を書き換え (NaN なら削除し)、その結果を通知します。
  /// Sets (or, for NaN, deletes) the numeric value of a word in the block and reports the result.
  /// </summary>
  /// <param name="text">書き換えるブロックテキストです。 The block text to rewrite.</param>
  /// <param name="tag">ワードのタグです。 The word tag.</param>
  /// <param name="value">書き込む値です。 The value to write.</param>
  /// <param name="format">数値の書式です。 The numeric format.</param>
  /// <param name="piece">進行中の構文ピースです。 The syntax piece being processed.</param>
  /// <param name="conversionProgress">処理状況の通知先です。 The destination for process status notifications.</param>
  private void _ReplaceNumberValue(
    ref string text,
    string tag,
    double value,
    string format,
    Syntaxs.SyntaxPiece piece,
    NcDiagnosticProgress conversionProgress)
  {
    var commentSpans = this.PatchWriter.CommentSpanProvider?.Invoke(text);
    NcPatchWriter.ReportSetTagResult(
      NcPatchUtil.SetTagNumber(
        ref text,
        tag,
        value,
        format,
        this.PatchWriter.VarPrefix,
        commentSpans,
        this.PatchWriter.KeywordValues,
        false,
        true,
        this.PatchWriter.PreFeedWordPatterns,
        this.PatchWriter.WordSpelling),
      tag,
      piece,
      conversionProgress);
  }

  #endregion
  #endregion
}
