/*
 * Rewrites the axis fields and three extra parameter fields of one decoded NC block when a field's
 * value wraps a coordinate in a coordinate-mode keyword. The field keeps only the inner
 * coordinate, and the mode is recorded as a coded position under the block's extended attributes.
 * Build reads the block's code object, takes axis names and rotary or indexing flags from the
 * first matching dependencies or from the built-in lists, and calls Sanitize once per field.
 * Sanitize maps the keyword, drops modes that don't fit the axis kind and checks the coordinate's
 * parentheses before it writes anything.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

using Hi.Common.Collections;
using Hi.Common.Messages;
using Hi.Common.XmlUtils;



using Hi.NcParsers.Dependencys;
using Hi.NcParsers.LogicSyntaxs; // CodedPositionUtil
using Hi.NcParsers.Syntaxs;

namespace Hi.NcParsers.EvaluationSyntaxs.Siemens;

/// <summary>
/// SIEMENS 座標模式（AC、IC 等）文法解析器。
///
/// <para>
/// 逐一檢查座標欄位與額外參數欄位；若其值為座標模式關鍵字包覆的形式，
/// 則把欄位改寫為包覆內的座標值，並把對應的座標編碼記錄於延伸屬性中。<br/>
/// 只適用於旋轉軸的模式遇到非旋轉軸時不處理；
/// 分度專用的模式遇到非分度軸時不處理。
/// </para>
/// </summary>
public class SiemensAcIcSyntax : ISituNcSyntax
{
  #region XML文件讀寫

  /// <summary>
  /// Registers a generator under XName in the given factory, or in XFactory.Default. TryAdd leaves
  /// any generator already registered under that name in place. The generator ignores its arguments
  /// and builds a fresh instance.
  /// </summary>
  public static void Reg(XFactory? factory = null)
  {
    factory ??= XFactory.Default;
    factory.Generators.TryAdd(
      XName,
      (src, baseDirectory, relFile, progress, tag)
        => new SiemensAcIcSyntax());
  }

  /// <summary>
  /// Expands to "{NcParsers}SiemensAcIcSyntax", which XName parsing reads as the local name
  /// SiemensAcIcSyntax in namespace NcParsers. Name returns the same text.
  /// </summary>
  public static string XName => $@"{{{nameof(NcParsers)}}}{nameof(SiemensAcIcSyntax)}";

  /// <summary>
  /// The element has no attributes or children because the instance holds no settings to store.
  /// </summary>
  public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
    => new XElement(XName);

  public SiemensAcIcSyntax()
  {
  }

  /// <summary>
  /// The contents of src are not read, which matches MakeXmlSource writing an empty element.
  /// </summary>
  public SiemensAcIcSyntax(XElement? src)
  {
  }

  #endregion XML文件讀寫

  #region 語法分析

  #region 物件屬性

  public string Name => XName;

  #endregion 物件屬性

  /// <summary>
  /// Dependency 未提供機械配置時使用的預設軸名稱。
  /// </summary>
  private static readonly string[] BuiltInLinearAxisNames =
  [
    NcStdNameKeyWords.NcAxisNameX,
    NcStdNameKeyWords.NcAxisNameY,
    NcStdNameKeyWords.NcAxisNameZ,
    NcStdNameKeyWords.NcAxisNameCA,
    NcStdNameKeyWords.NcAxisNameCB,
    NcStdNameKeyWords.NcAxisNameCC,
  ];

  /// <summary>
  /// Dependency 未提供機械配置時視為旋轉軸的軸名稱。
  /// </summary>
  private static readonly string[] BuiltInRotaryAxisNames =
  [
    NcStdNameKeyWords.NcAxisNameCA,
    NcStdNameKeyWords.NcAxisNameCB,
    NcStdNameKeyWords.NcAxisNameCC,
  ];

  /// <summary>
  /// 額外檢查的參數欄位（視為非旋轉、非分度）。
  /// </summary>
  private static readonly string[] ExtendedRegisterParamNames =
  [
    NcStdNameKeyWords.NcDecoderSpecialParamR,
    NcStdNameKeyWords.NcDecoderSpecialParamP,
    NcStdNameKeyWords.NcDecoderSpecialParamQ,
  ];

  /// <summary>
  /// 座標值的比對式：第 1 群組為座標模式關鍵字，第 2 群組為座標值。
  /// </summary>
  private static readonly Regex NcAxisTokenRegex = new(
    $@"^\s*{NcStdNameKeyWords.NcEmbeddedAxisNamePattern}\s*$",
    RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

  public void Build(
    LazyLinkedListNode<SyntaxPiece> syntaxPieceNode,
    List<INcDependency> ncDependencyList,
    NcDiagnosticProgress ncDiagnosticProgress)
  {
    JsonObject syntaxPiece = syntaxPieceNode.Value.JsonObject;
    // A block without a code object is left unchanged.
    if (syntaxPiece[NcStdNameKeyWords.CodeKey]?.AsObject() is not { } code) return;

    // 機械軸名稱來源（若 Dependency 提供；否則沿用內建清單）
    IMachineAxisConfig? machineAxisConfig =
      ncDependencyList.OfType<IMachineAxisConfig>().FirstOrDefault();
    IEnumerable<string>? machineAxisNames =
      machineAxisConfig?.AxisNames; // null → 內建後援
    // 分度軸名稱來源
    IIndexingPositionConfig? indexingPositionConfig =
      ncDependencyList.OfType<IIndexingPositionConfig>().FirstOrDefault();
    // When a config exists but its AxisNames is null, names come from the built-in list, while
    // rotary status is still asked of the config.
    IEnumerable<string> aftMachineAxisNames = machineAxisNames ?? BuiltInLinearAxisNames;

    // Only fields named in this list are examined. An axis present in the code object but absent
    // from the list stays as written.
    foreach (string fieldName in aftMachineAxisNames)
    {
      // 是否為旋轉軸
      bool isRotary = machineAxisConfig?.IsRotaryAxis(fieldName)
        ?? BuiltInRotaryAxisNames.Contains(fieldName);

      // 是否為分度軸
      bool isIndexingAxis = indexingPositionConfig?.IsIndexingAxis(fieldName) ?? false;

      // For example, if field X holds a token with the incremental keyword and coordinate 5, code
      // X becomes "5" and the extended attribute X becomes CodedPositionUtil.Incremental.
      Sanitize(syntaxPiece, code, fieldName, isRotary, isIndexingAxis);
    }

    // 額外參數欄位
    foreach (string fieldName in ExtendedRegisterParamNames)
      Sanitize(syntaxPiece, code, fieldName, false, false);
  }

  /// <summary>
  /// 若欄位值命中座標模式關鍵字，改寫為關鍵字包覆內的座標值，
  /// 並把對應的座標編碼記錄於延伸屬性的同名欄位。
  /// </summary>
  private static void Sanitize(
    JsonObject root,
    JsonObject code,
    string fieldName,
    bool isRotary,
    bool isIndexingAxis)
  {
    // Only string JSON values qualify. Numbers, objects, arrays and absent fields return with no
    // change.
    if (code[fieldName] is not JsonValue {
        } jsonValue
      || !jsonValue.TryGetValue(out string? value)
      || value is null
    ) return;

    // The pattern is anchored at both ends, so the whole value, apart from surrounding whitespace,
    // must be one keyword-wrapped token. Matching ignores case.
    Match tokenMatch = NcAxisTokenRegex.Match(value);
    if (!tokenMatch.Success) return;

    // The keyword is uppercased before the switch compares it with the mode constants.
    string keyword = tokenMatch.Groups[1].Value.ToUpperInvariant();
    string codedPosition;
    switch (keyword)
    {
      case NcStdNameKeyWords.SiemensCoordModeIC:
        codedPosition = CodedPositionUtil.Incremental;
        break;

      case NcStdNameKeyWords.SiemensCoordModeAC:
        codedPosition = CodedPositionUtil.Absolute;
        break;

      case NcStdNameKeyWords.SiemensCoordModeDC:
        codedPosition = CodedPositionUtil.ShortestPath;
        break;

      case NcStdNameKeyWords.SiemensCoordModeACN:
        codedPosition = CodedPositionUtil.AbsoluteNegative;
        break;

      case NcStdNameKeyWords.SiemensCoordModeACP:
        codedPosition = CodedPositionUtil.AbsolutePositive;
        break;

      case NcStdNameKeyWords.SiemensCoordModeCIC:
        codedPosition = CodedPositionUtil.IndexingIncremental;
        break;

      case NcStdNameKeyWords.SiemensCoordModeCAC:
        codedPosition = CodedPositionUtil.IndexingAbsolute;
        break;

      case NcStdNameKeyWords.SiemensCoordModeCDC:
        codedPosition = CodedPositionUtil.IndexingShortestPath;
        break;

      case NcStdNameKeyWords.SiemensCoordModeCACP:
        codedPosition = CodedPositionUtil.IndexingAbsolutePositive;
        break;

      default:
        // A keyword accepted by the pattern but not listed above becomes Unspecified. Unspecified
        // counts as rotary-only below, so on a non-rotary field the value is left as is.
        codedPosition = CodedPositionUtil.Unspecified;
        break;
    }

    // 僅適用於旋轉軸的模式
    bool isRotaryOnly =
      codedPosition == CodedPositionUtil.ShortestPath
      || codedPosition == CodedPositionUtil.AbsoluteNegative
      || codedPosition == CodedPositionUtil.AbsolutePositive
      || codedPosition == CodedPositionUtil.IndexingShortestPath
      || codedPosition == CodedPositionUtil.IndexingAbsolutePositive
      || codedPosition == CodedPositionUtil.Unspecified;
    // For example, an absolute-positive mode on a linear axis returns here. The field is not
    // rewritten and no attribute is written.
    if (isRotaryOnly && !isRotary) return;

    // 分度專用的模式
    if (!isIndexingAxis && CodedPositionUtil.IsCodedOverride(codedPosition)) return;

    string coordinate = tokenMatch.Groups[2].Value.Trim();
    // Every check runs before the write, so a rejected field keeps its original text. For example,
    // "(1+2" ends at depth 1 and is refused.
    if (coordinate.Length == 0 || !IsBalancedAttributedValue(coordinate)) return;

    code[fieldName] = coordinate;

    // 記錄座標編碼
    if (root[NcStdNameKeyWords.DecodedNcSourceExtendedAttributesKey] is not JsonObject specialAttributes)
    {
      // The attribute object sits on the block root, not inside code, and is created on first use.
      // Entries already written for other fields are kept.
      specialAttributes = new JsonObject();
      root[NcStdNameKeyWords.DecodedNcSourceExtendedAttributesKey] = specialAttributes;
    }

    // The key is the field name, so a second rewrite of the same field replaces the earlier code.
    specialAttributes[fieldName] = codedPosition;
  }

  /// <summary>
  /// 檢查字串中的括號是否成對且平衡。
  /// </summary>
  private static bool IsBalancedAttributedValue(string value)
  {
    // Only round brackets count. "a(b)c" goes 0, 1, 0 and passes. ")(" drops to -1 at the first
    // character and fails, even though the counts match.
    int depth = 0;
    foreach (char c in value)
    {
      if (c == '(') depth++;
      else if (c == ')')
      {
        depth--;
        if (depth < 0) return false;
      }
    }

    return depth == 0;
  }

  #endregion 語法分析
}
