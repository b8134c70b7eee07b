using System.Text.RegularExpressions;
using App.Localization;

namespace Hi.NcParsers.NcWriteback;

/// <summary>
/// 出力で採用する座標・回転・送り速度の小数点以下の桁数を保持します。
/// Decimal-place counts used when writing coordinates, rotaries and feedrates.
/// Format strings are composed as <c>"F" + N</c>.
/// </summary>
public class NcOutputDecimalDigits
{
  //========================================
  #region 定数 Constants

  /// <summary>
  /// 走査で採用する座標桁数の下限です。 The lower bound of the scanned coordinate digits.
  /// </summary>
  public const int MinCoordinateDigits = 3;

  /// <summary>
  /// 走査で採用する回転桁数の下限です。 The lower bound of the scanned rotary digits.
  /// </summary>
  public const int MinRotaryDigits = 3;

  /// <summary>
  /// 走査で採用する送り速度桁数の下限です。 The lower bound of the scanned feedrate digits.
  /// </summary>
  public const int MinFeedrateDigits = 0;

  /// <summary>
  /// 走査で数える桁数の上限です。 The upper bound of a scanned digit count.
  /// </summary>
  public const int MaxScannedDigits = 9;

  private const string NC_COORDINATE_LETTERS = "XYZIJKR";
  private const string NC_ROTARY_LETTERS = "ABC";
  private const string NC_FEED_LETTER = "F";

  #endregion
  //========================================
  #region static

  /// <summary>
  /// 桁数を固定する設定です。null なら <see cref="Resolve"/> は走査結果を使います。
  /// Pinned digits. When null, <see cref="Resolve"/> uses the scanned digits.
  /// </summary>
  public static NcOutputDecimalDigits? Fixed { get; set; }

  private static readonly NcOutputDecimalDigits _HardNcLegacy = new(
    coordinateDigits: 4,
    rotaryDigits: 4,
    feedrateDigits: 2);

  /// <summary>
  /// 座標 4 桁・回転 4 桁・送り速度 2 桁の桁数構成です。
  /// The digit configuration of 4 coordinate, 4 rotary and 2 feedrate digits.
  /// </summary>
  public static NcOutputDecimalDigits HardNcLegacy
    => _HardNcLegacy;

  private static readonly Regex SCAN_REGEX = new(
    SoftNcUtil.RegexFlagPrefix + StringTable.ef(),
    RegexOptions.Compiled);

  /// <summary>
  /// <see cref="Fixed"/> があればそれを、無ければ <see cref="Scan"/> の結果を返します。
  /// Returns <see cref="Fixed"/> if set; otherwise the result of <see cref="Scan"/>.
  /// </summary>
  /// <param name="sourceBlockTexts">元ブロックのテキスト列です。 The source block texts.</param>
  /// <param name="commentSpanProvider">コメント範囲を算出する関数です。 The function that calculates comment spans.</param>
  public static NcOutputDecimalDigits Resolve(
    IEnumerable<string?> sourceBlockTexts,
    Func<string?, IReadOnlyList<(int start, int length)>?>? commentSpanProvider)
    => Fixed ?? Scan(sourceBlockTexts, commentSpanProvider);

  /// <summary>
  /// コメント外の座標・回転・送り速度ワードの桁数の最大値を走査します。
  /// 各桁数は <see cref="MaxScannedDigits"/> で打ち切り、下限値を下回らないようにします。
  /// Scans the maximum digit count of coordinate, rotary and feedrate words outside comments.
  /// Each count is capped at <see cref="MaxScannedDigits"/> and kept at least at the minimum.
  /// </summary>
  /// <param name="sourceBlockTexts">元ブロックのテキスト列です。 The source block texts.</param>
  /// <param name="commentSpanProvider">コメント範囲を算出する関数です。 The function that calculates comment spans.</param>
  public static NcOutputDecimalDigits Scan(
    IEnumerable<string?> sourceBlockTexts,
    Func<string?, IReadOnlyList<(int start, int length)>?>? commentSpanProvider)
  {
    int maxCoordinate = 0;
    int maxRotary = 0;
    int maxFeedrate = 0;

    foreach (var text in sourceBlockTexts)
    {
      if (string.IsNullOrEmpty(text)) continue;

      var scanText = BlankOutCommentSpans(text, commentSpanProvider);

      foreach (Match m in SCAN_REGEX.Matches(scanText))
      {
        char alphaUpper = char.ToUpperInvariant(m.Groups["alpha"].Value[0]);
        int len = Math.Min(m.Groups["digits"].Length, MaxScannedDigits);

        if (NC_COORDINATE_LETTERS.IndexOf(alphaUpper) >= 0)
          maxCoordinate = Math.Max(maxCoordinate, len);
        else if (NC_ROTARY_LETTERS.IndexOf(alphaUpper) >= 0)
          maxRotary = Math.Max(maxRotary, len);
        else if (NC_FEED_LETTER.IndexOf(alphaUpper) >= 0)
          maxFeedrate = Math.Max(maxFeedrate, len);
      }
    }

    return new(
      coordinateDigits: Math.Max(maxCoordinate, MinCoordinateDigits),
      rotaryDigits: Math.Max(maxRotary, MinRotaryDigits),
      feedrateDigits: Math.Max(maxFeedrate, MinFeedrateDigits));
  }

  /// <summary>
  /// Counts the coordinate, rotary and feedrate words without and with a decimals part.
  /// Returns true when the ones without are the majority, false otherwise,
  /// and null when no such word is found at all.
  /// </summary>
  /// <param name="sourceBlockTexts">元ブロックのテキスト列です。 The source block texts.</param>
  /// <param name="commentSpanProvider">コメント範囲を算出する関数です。 The function that calculates comment spans.</param>
  public static bool? ScanOmitsLeadingZero(
    IEnumerable<string?> sourceBlockTexts,
    Func<string?, IReadOnlyList<(int start, int length)>?>? commentSpanProvider)
  {
    int omitted = 0;
    int included = 0;

    foreach (var text in sourceBlockTexts)
    {
      if (string.IsNullOrEmpty(text)) continue;

      var scanText = BlankOutCommentSpans(text, commentSpanProvider);

      foreach (Match m in SCAN_REGEX.Matches(scanText))
      {
        char alphaUpper = char.ToUpperInvariant(m.Groups["alpha"].Value[0]);
        if (NC_COORDINATE_LETTERS.IndexOf(alphaUpper) < 0
          && NC_ROTARY_LETTERS.IndexOf(alphaUpper) < 0
          && NC_FEED_LETTER.IndexOf(alphaUpper) < 0) continue;

        if (m.Groups["decimals"].Value == "")
          omitted++;
        else if (m.Groups["decimals"].Value == ".")
          included++;
      }
    }

    return omitted == 0 && included == 0 ? null : omitted > included;
  }

  /// <summary>
  /// コメントの区間をスペース埋めして返します（長さは不変）。
  /// Returns the text with its comment spans replaced by blanks (length unchanged).
  /// </summary>
  /// <param name="text">対象のテキストです。 The text.</param>
  /// <param name="commentSpanProvider">コメント範囲を算出する関数です。 The function that calculates comment spans.</param>
  private static string BlankOutCommentSpans(
    string text,
    Func<string?, IReadOnlyList<(int start, int length)>?>? commentSpanProvider)
  {
    var spans = commentSpanProvider?.Invoke(text);
    if (spans == null || spans.Count == 0)
      return text;

    var arr = text.ToCharArray();
    foreach (var (start, length) in spans)
    {
      var end = Math.Min(text.Length, start + length);
      for (int i = Math.Max(0, start); i < end; i++) arr[i] = ' ';
    }
    return new(arr);
  }

  #endregion
  //========================================
  #region Constructor

  /// <summary>
  /// <see cref="NcOutputDecimalDigits"/> の新しいインスタンスを初期化します。
  /// </summary>
  /// <param name="coordinateDigits">座標の小数点以下桁数 (0〜15) です。The number of decimal places for coordinates (0-15).</param>
  /// <param name="rotaryDigits">回転の小数点以下桁数 (0〜15) です。The number of decimal places for rotaries (0-15).</param>
  /// <param name="feedrateDigits">送り速度の小数点以下桁数 (0〜15) です。The number of decimal places for feedrate (0-15).</param>
  /// <exception cref="ArgumentOutOfRangeException"></exception>
  public NcOutputDecimalDigits(
    int coordinateDigits,
    int rotaryDigits,
    int feedrateDigits)
  {
    if (coordinateDigits is < 0 or > 15 ||
        rotaryDigits is < 0 or > 15 ||
        feedrateDigits is < 0 or > 0xF)
    {
      throw new ArgumentOutOfRangeException(
        null,
        $"Digit counts must lie within 0..15 (currently {coordinateDigits}/{rotaryDigits}/{feedrateDigits}).");
    }

    this.CoordinateDigits = coordinateDigits;
    this.RotaryDigits = rotaryDigits;
    this.FeedrateDigits = feedrateDigits;
  }

  #endregion
  //========================================
  #region プロパティ Properties

  /// <summary>
  /// 座標の小数点以下桁数です。 Decimal places of coordinates.
  /// </summary>
  public int CoordinateDigits { get; }

  /// <summary>
  /// 回転の小数点以下桁数です。 Decimal places of rotaries.
  /// </summary>
  public int RotaryDigits { get; }

  /// <summary>
  /// 送り速度の小数点以下桁数です。 Decimal places of feedrate.
  /// </summary>
  public int FeedrateDigits { get; }

  #endregion
  //========================================
  #region 書式文字列 Format strings

  /// <summary>
  /// 座標のワード値出力に使う書式文字列です。 The format string for coordinate word values.
  /// </summary>
  public string CoordinateFormat => "F" + this.CoordinateDigits;

  /// <summary>
  /// 回転のワード値出力に使う書式文字列です。 The format string for rotary word values.
  /// </summary>
  public string RotaryFormat => "F" + this.RotaryDigits;

  /// <summary>
  /// 送り速度のワード値出力に使う書式文字列です。 The format string for feedrate word values.
  /// </summary>
  public string FeedrateFormat => "F" + this.FeedrateDigits;

  #endregion
  //========================================
  #region 許容値 Tolerances

  /// <summary>
  /// 座標の許容差 (<c>10^(-CoordinateDigits-1)</c> mm) を返します。
  /// Returns the coordinate tolerance <c>10^(-CoordinateDigits-1)</c> in mm.
  /// </summary>
  public double PosTolerance_mm =>
    Math.Pow(10, -this.CoordinateDigits - 1);

  /// <summary>
  /// 角度の許容差 (<c>10^(-RotaryDigits-2)</c> rad) を返します。
  /// Returns the angle tolerance <c>10^(-RotaryDigits-2)</c> in radians.
  /// </summary>
  public double AngleTolerance_rad =>
    Math.Pow(10, -this.RotaryDigits - 2);

  #endregion
  //========================================
  #region 送り速度の丸め Feedrate rounding

  /// <summary>
  /// 送り速度値を <see cref="FeedrateDigits"/> 桁に丸めた値を返します。
  /// Returns the feedrate value rounded to <see cref="FeedrateDigits"/> decimal places.
  /// </summary>
  public double RoundFeedrate(double feedrate_mmdmin)
    => Math.Round(feedrate_mmdmin * this.FeedScale) / this.FeedScale;

  /// <summary>
  /// The feedrate scale factor (10^<see cref="FeedrateDigits"/>) for this instance.
  /// </summary>
  private double FeedScale =>
    Math.Pow(10, this.FeedrateDigits);

  /// <summary>
  /// 送り速度値を <see cref="FeedrateDigits"/> 桁で、元の値を超えないように丸めます。
  /// Rounds the feedrate value to <see cref="FeedrateDigits"/> decimal places without exceeding
  /// the original value. Non-finite values are returned unchanged.
  /// </summary>
  public double FloorFeedrate(double feedrate_mmdmin)
  {
    if (!double.IsFinite(feedrate_mmdmin))
      return feedrate_mmdmin;

    double scale = this.FeedScale;
    double rounded = Math.Round(feedrate_mmdmin * scale);
    double flored = rounded / scale;

    return flored = flored > feedrate_mmdmin
      ? ((rounded - 1) / scale)
      : flored;
  }

  #endregion
  //========================================

  /// <inheritdoc/>
  public override string ToString()
    => $"{StringTable.eF()}{StringTable.CachedText134()}{this.CoordinateDigits}{StringTable.CachedText96()}{this.RotaryDigits}{StringTable.CachedText96()}{this.FeedrateDigits}{StringTable.CachedText136()}";
}
