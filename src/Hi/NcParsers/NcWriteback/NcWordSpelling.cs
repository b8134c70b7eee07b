namespace Hi.NcParsers.NcWriteback;

using App.Localization;
using System.Text.RegularExpressions;

/// <summary>
/// ワードの綴り方（書式）を記述するデータクラスです。
/// Describes how words are spelled in a block: equals-form tags, their value parser,
/// and the glued lead patterns of axis and feed words.
/// </summary>
public sealed class NcWordSpelling
{
  //========================================
  #region プロパティ Properties

  /// <summary>
  /// <c>名前=値</c> の形で書かれるタグの集まりです。
  /// The tags that are written in the equals form.
  /// </summary>
  public IReadOnlyList<string>? EqualsFormTags
  {
    get;
    init;
  }

  /// <summary>
  /// <c>=</c> の後の値の先頭を解析するパーサです。
  /// The parser for the value prefix after the equals sign.
  /// </summary>
  public Syntaxs.ExpressionPrefixParser? EqualsValuePrefixParser
  {
    get;
    init;
  }

  /// <summary>
  /// <c>=</c> の前の番号付き名前をワードとみなさないかどうかです。
  /// Whether numbered names before an equals sign are not words.
  /// </summary>
  public bool NumberedNamesBeforeEqualsAreNoWords
  {
    get;
    init;
  }

  /// <summary>
  /// 引用符で囲まれた文字列の中をワードとみなさないかどうかです。
  /// Whether quoted strings hold no words.
  /// </summary>
  public bool QuotedStringsHoldNoWords
  {
    get;
    init;
  }

  /// <summary>
  /// 名前のパターンです。 The name pattern.
  /// </summary>
  public string? NamePattern { get; init; }

  #endregion
  //========================================
  #region メソッド Methods

  string? _CachedEqualsFormTagsRegexAlternation;

  /// <summary>
  /// Builds (and caches) the regex alternation matching the equals-form tags,
  /// longest first. Returns null when there are no such tags.
  /// </summary>
  internal string? BuildEqualsFormPattern()
    => EqualsFormTags is not { Count: > 0 }
    ? null
    : _CachedEqualsFormTagsRegexAlternation ??= SoftNcUtil.RegexFlagPrefix
      + "("
        + string.Join(
          "|",
          EqualsFormTags
            .Where(s => !string.IsNullOrEmpty(s))
            .OrderByDescending(s => s.Length)
            .Select(Regex.Escape))
      + ")";

  /// <summary>
  /// Checks if the provided name is in the list of equals-form tags (case-insensitive).
  /// </summary>
  /// <param name="Name">調べる名前です。 The name to check.</param>
  internal bool IsEqualsFormTag(string Name)
  {
    if (EqualsFormTags != null)
    {
      foreach (var tag in EqualsFormTags)
      {
        if (string.Equals(tag, Name, StringComparison.OrdinalIgnoreCase))
          return true;
      }
    }
    return false;
  }

  /// <summary>
  /// Returns the spelling to keep for the given word, or null when nothing needs to be kept.
  /// The glued axis lead patterns are kept only for an axis letter.
  /// </summary>
  /// <param name="Word">ワード名です。 The word name.</param>
  internal NcWordSpelling? KeepForWord(
    string Word)
  {
    bool keepsGluedAxisLead = IsAxisLetter(Word)
      && GluedAxisLeadPatterns is { Count: > 0 };

    bool keepsOthers = EqualsFormTags is { Count: > 0 }
      || NumberedNamesBeforeEqualsAreNoWords
      || QuotedStringsHoldNoWords
      || NamePattern != null;

    if (!keepsGluedAxisLead && !keepsOthers)
      return null;

    return new NcWordSpelling()
    {
      GluedAxisLeadPatterns = keepsGluedAxisLead ? GluedAxisLeadPatterns : null,
      EqualsFormTags = EqualsFormTags,
      EqualsValuePrefixParser = EqualsValuePrefixParser,
      NumberedNamesBeforeEqualsAreNoWords = NumberedNamesBeforeEqualsAreNoWords,
      QuotedStringsHoldNoWords = QuotedStringsHoldNoWords,
      NamePattern = NamePattern,
    };
  }

  /// <summary>
  /// 送り速度の値の前に空白を許すかどうかです。
  /// Whether blanks are allowed before the feed value.
  /// </summary>
  public bool AllowsBlanksBeforeFeedValue
  {
    get;
    init;
  }

  /// <summary>
  /// 送り速度ワードの前に付く先頭パターンの集まりです。
  /// The glued lead patterns of the feed word.
  /// </summary>
  public IReadOnlyList<string>? GluedFeedLeadPatterns
  {
    get;
    init;
  }

  /// <summary>
  /// 軸ワードの前に付く先頭パターンの集まりです。
  /// The glued lead patterns of axis words.
  /// </summary>
  public IReadOnlyList<string>? GluedAxisLeadPatterns
  {
    get;
    init;
  }

  /// <summary>
  /// Returns true if the word is a single axis letter.
  /// </summary>
  /// <param name="Word">ワード名です。 The word name.</param>
  internal static bool IsAxisLetter(string Word)
    => Word != null && Word.Length == 1 && StringTable.eH().Contains(char.ToUpperInvariant(Word[0]));

  #endregion
}
