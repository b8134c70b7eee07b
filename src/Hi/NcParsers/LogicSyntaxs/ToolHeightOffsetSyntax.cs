/*
 * Keeps tool height compensation modal across pieces. Build reads TO_, bO_ or IO_ and a Dd_ index
 * from the parsed flags, removes those inputs, and otherwise falls back to the
 * ToolHeightCompensation record of the previous piece. It looks up the height in the
 * IToolOffsetConfig dependency and signs it: TO_ is positive, bO_ is negative, and IO_ or no
 * orientation is zero. It then writes a new record plus a translation along the axial normal, and
 * may warn when the compensated tool differs from the equipped one. ReadCompensationToolId is how
 * later pieces recover the tool id from these records, including after an IO_ cancel.
 */
using App.Localization;
using Hi.Common;
using Hi.Common.Messages;
using Hi.Common.Collections;
using Hi.Common.XmlUtils;
using Hi.Geom;
using Hi.NcParsers.Dependencys;
using Hi.NcParsers.Dependencys.Generic;
using Hi.NcParsers.LogicSyntaxs.Siemens;
using Hi.NcParsers.Syntaxs;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Text.Json.Nodes;
using System.Xml.Linq;

#nullable enable
namespace Hi.NcParsers.LogicSyntaxs;

/// <summary>
/// 刀长补偿语法。
///
/// 约定：
/// 1) 未给出补偿指令时沿用上一步记录的补偿；刀高取自刀长偏置配置表
/// 2) 写全局变换
/// 3) 接管 JSON：删除已处理的补偿输入键
/// </summary>
public class ToolHeightOffsetSyntax : ISituNcSyntax {
  public const string ToolOrientationKey = "ToolOrientation";
  public const string TransformSource = "ToolHeightCompensation";
  /// <summary>
  /// These are the orientations a following piece may continue. A previous record holding anything
  /// else stops Build before it writes.
  /// </summary>
  private static readonly string[] _orientationKeys = [SituFlag.TO_, SituFlag.bO_, SituFlag.IO_];
  /// <summary>
  /// These are the record orientations whose toolId_ counts as the active compensation tool in
  /// ReadCompensationToolId.
  /// </summary>
  private static readonly string[] _toolIdKeys = [SituFlag.TO_, SituFlag.bO_, StringTable.CachedText318()];
  /// <summary>
  /// The order decides precedence: if both are given, TO_ is found before bO_.
  /// </summary>
  private static readonly string[] _preferredKeys = [SituFlag.TO_, SituFlag.bO_];

  public static void Reg(XFactory? factory = null) {
    factory ??= XFactory.Default;
    _ = factory.Generators.TryAdd(
      XName,
      (XElement src, string baseDirectory, string relFile, IProgress<IMessage>? toolProgress, object?[] otherParams) => new ToolHeightOffsetSyntax()
    );
  }

  public static string XName => nameof(ToolHeightOffsetSyntax);

  public ToolHeightOffsetSyntax() { }

  public ToolHeightOffsetSyntax(XElement src) { }

  public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly = false)
    => new(XName);

  public string Name => XName;

  public void Build(LazyLinkedListNode<SyntaxPiece> syntaxPieceNode, List<INcDependency> ncDependencyList, NcDiagnosticProgress ncDiagnosticProgress) {
    JsonObject jo = syntaxPieceNode.Value.JsonObject;
    var situ = FlagTakeUtil.Parsing(jo);
    string? explicitTickOriginalKey = FindPreferredToolOrientationKey(situ);
    int? explicitArrayIndex = FindPreferredToolOrientationValue(situ);
    // Inputs are removed whenever either a key or a Dd_ index was found, even a Dd_ without a key.
    if (explicitTickOriginalKey != null || explicitArrayIndex.HasValue) {
      RemoveToolOrientationInputs(situ);
    }
    SoftNcUtil.PruneEmptyEntries(jo);

    string? toolOrientation = explicitTickOriginalKey;
    int? explicitArrayToolOrientation = explicitArrayIndex;
    var previousState = GetNearestPreviousOrientationState(syntaxPieceNode);
    bool isResetEdge = ProgramEndSyntax.IsResetEdge(syntaxPieceNode);
    // At a reset edge, the tool id carried from earlier compensation is dropped to 0.
    int previousToolId = isResetEdge ? 0 : previousState?.CompensationToolId ?? 0;
    if (toolOrientation == null) {
      if (previousState != null) {
        // An unknown previous orientation means Build writes no record and no transform for this
        // piece.
        if (!_orientationKeys.Contains(previousState.Value.OrientationKey)) {
          return;
        }

        // A reset edge turns an inherited compensation into IO_ cancellation.
        if (isResetEdge) {
          toolOrientation = SituFlag.IO_;
        } else {
          toolOrientation = previousState.Value.OrientationKey;
          explicitArrayToolOrientation ??= previousState.Value.ToolId;
        }
      }
    } else if (explicitArrayToolOrientation == null && toolOrientation != SituFlag.IO_) {
      // An explicit TO_ or bO_ without Dd_ reuses the previous compensation tool. For example,
      // after a bO_ record for tool 5, a bare TO_ uses tool 5.
      explicitArrayToolOrientation = previousToolId;
    }

    if (toolOrientation == null || toolOrientation == SituFlag.IO_) {
      // Cancellation stores the previous tool as changeFromToolId, so a later bare TO_ or bO_
      // recovers it through ReadCompensationToolId.
      WriteToolHeightCompensation(jo, toolOrientation ?? SituFlag.IO_, 0, 0.0, previousToolId);
      ApplyHeightCompensation(jo, 0.0);
      return;
    }

    var offsetConfig = ncDependencyList.OfType<IToolOffsetConfig>().FirstOrDefault();
    int toolId = explicitArrayToolOrientation ?? 0;
    // Diagnostics for a missing offset are passed only when this piece gave the orientation
    // itself, so inherited pieces do not repeat the warning.
    bool useLongView = explicitTickOriginalKey is not null;
    double updateMillimeter = GetToolHeightOffset(
      offsetConfig,
      toolId,
      toolOrientation,
      syntaxPieceNode.Value,
      useLongView ? ncDiagnosticProgress : null
    );
    // For example, an offset of 12.5 mm gives 12.5 for TO_ and -12.5 for bO_.
    double value = toolOrientation == SituFlag.TO_ ? updateMillimeter
                 : toolOrientation == SituFlag.bO_ ? -updateMillimeter
                 : 0.0;
    WriteToolHeightCompensation(jo, toolOrientation, toolId, value);
    ApplyHeightCompensation(jo, value);
    WarnToolMismatch(jo, ncDependencyList, ncDiagnosticProgress, syntaxPieceNode.Value, toolOrientation, toolId, useLongView);
  }

  internal static void WarnToolMismatch(
    JsonObject situ,
    List<INcDependency> ncDependencyList,
    NcDiagnosticProgress? ncDiagnosticProgress,
    SyntaxPiece syntaxPiece,
    string toolOrientation,
    int toolId,
    bool useLongView
  ) {
    // Tool 0 means no compensation tool, so there is nothing to compare.
    if (ncDiagnosticProgress is null || toolId == 0) {
      return;
    }

    var agreement = ncDependencyList.OfType<ToolOffsetAgreementCheck>().FirstOrDefault();
    // A missing ToolOffsetAgreementCheck dependency counts as requiring the match.
    bool hMustMatchTool = agreement?.HMustMatchTool ?? true;
    if (!hMustMatchTool) {
      return;
    }

    bool spindleEnabled = situ["spindle"]?.AsObject()?[nameof(MppSituFlag.SoperateSolo_)]?.GetValue<bool>() == true;
    // Inherited compensation is checked only while the spindle's SoperateSolo_ flag is true.
    if (!useLongView && !spindleEnabled) {
      return;
    }

    int? equippedToolId = ToolChangeSyntax.ReadEquippedToolId(situ);
    // The check is skipped when no equipped tool is recorded or when it equals the compensation
    // tool.
    if (!equippedToolId.HasValue || equippedToolId.Value == toolId) {
      return;
    }

    var offsetConfig = ncDependencyList.OfType<IToolOffsetConfig>().FirstOrDefault();
    string offsetValue = FormatOffsetForWarning(offsetConfig, toolId);
    string equippedOffsetValue = FormatOffsetForWarning(offsetConfig, equippedToolId.Value);

    if (useLongView) {
      ncDiagnosticProgress.ValidationWarningFmt(
        syntaxPiece,
        nameof(nc.WarningsInTickOrientation_ToolMismatch),
        $"刀长补偿 {toolOrientation} 要求装配刀位 T{toolId}（刀高 {offsetValue}），但当前装配为 T{equippedToolId.Value}（刀高 {equippedOffsetValue}）。"
      );
      return;
    }

    ncDiagnosticProgress.ValidationWarningFmt(
      syntaxPiece,
      nameof(nc.WarningsInOperateSolo_ToolMismatch),
      $"主轴独立运行时刀长补偿 {toolOrientation} 将使用 T{toolId}（刀高 {offsetValue}），但当前装配为 T{equippedToolId.Value}（刀高 {equippedOffsetValue}）。"
    );
  }

  /// <summary>
  /// A found offset is formatted with three decimals in the invariant culture, so 12.5 becomes
  /// "12.500mm". Otherwise a fixed not-resolved text is returned.
  /// </summary>
  private static string FormatOffsetForWarning(IToolOffsetConfig? offsetConfig, int toolId) {
    if (offsetConfig?.TryGetToolHeightOffset_mm(toolId, out double offsetMm) == true) {
      return offsetMm.ToString("F3", System.Globalization.CultureInfo.InvariantCulture) + "mm";
    }

    return "未解析";
  }

  /// <summary>
  /// 取刀长补偿的刀高（mm）：查刀长偏置配置表；未找到时给出警告并返回 0
  /// </summary>
  internal static double GetToolHeightOffset(
    IToolOffsetConfig? offsetConfig,
    int toolId,
    string toolOrientation,
    SyntaxPiece syntaxPiece,
    NcDiagnosticProgress? ncDiagnosticProgress
  ) {
    // Tool 0 returns 0 with no lookup and no warning.
    if (toolId == 0) return 0.0;

    if (offsetConfig is not null
        && offsetConfig.TryGetToolHeightOffset_mm(toolId, out double offsetMm)) {
      return offsetMm;
    }

    ncDiagnosticProgress?.ConfigurationWarningFmt(
      syntaxPiece,
      nameof(nc.WarningsInToolOffset_NotFound),
      $"{toolOrientation}: 未在刀长偏置表中找到刀位 T{toolId} 的 Bd_/Bd0.001mm（未实现 IToolOffsetConfig: {offsetConfig is null})。"
    );
    return 0.0;
  }

  /// <summary>
  /// 增量写入当前帧刀高补偿变换，不重建旧 IIC 系变换。
  /// </summary>
  internal static void ApplyHeightCompensation(JsonObject situ, double value) {
    // The IIC_ transform supplies the default axial normal. In a plain geometry frame, a fresh
    // default matrix replaces it.
    var parent = TransformationUtil.GetTransformBySource(situ, SituFlag.IIC_);
    if (TiltTransformUtil.IsPlainGeometryFrame(TiltTransformUtil.GetCurrentMode(situ))) {
      parent = new();
    }
    vec3d_t axial;
    var tick = situ["tick"] as JsonObject;
    if (tick is not null) {
      // Each component from the tick's machine state falls back to the parent normal on its own,
      // so a partial tick mixes both sources.
      axial = new vec3d_t(
        SoftNcUtil.GetMachineStateDouble(tick, StringTable.CachedText152()) ?? parent.AxialNormal.X,
        SoftNcUtil.GetMachineStateDouble(tick, StringTable.CachedText153()) ?? parent.AxialNormal.Y,
        SoftNcUtil.GetMachineStateDouble(tick, StringTable.CachedText154()) ?? parent.AxialNormal.Z
      );
    } else {
      axial = parent.AxialNormal;
    }
    var t = new mat4d_t();
    // For example, an axial normal of (0,0,1) with value -12.5 gives a translation of (0,0,-12.5).
    t.Trans = axial * value;

    // Replacing by source name keeps exactly one height transform in the situation, rather than
    // stacking one per piece.
    TransformationUtil.AddOrReplaceTransform(situ, nameof(SituFlag.ToolHeightCompensation), SituFlag.ifM_, t);
  }

  private static string? FindPreferredToolOrientationKey(JsonObject? obj) {
    if (obj is null) return null;
    foreach (var key in _preferredKeys) {
      // A key counts when present either as its own entry or as a flag in the array.
      if (obj[key] is not null || SoftNcUtil.HasFlagInArray(obj, key)) {
        return key;
      }
    }

    // IO_ is recognised only as an array flag, and only when neither TO_ nor bO_ is present.
    if (SoftNcUtil.HasFlagInArray(obj, SituFlag.IO_)) {
      return SituFlag.IO_;
    }

    return null;
  }

  private static int? FindPreferredToolOrientationValue(JsonObject? obj) {
    if (obj is null) return null;
    foreach (var key in _preferredKeys) {
      // A Dd_ nested under TO_ or bO_ takes precedence over a top-level Dd_.
      if (obj[key] is JsonObject triggerObj && triggerObj[TO_.Dd_] is not null) {
        return GetUnitInt(triggerObj[TO_.Dd_]);
      }
    }

    if (obj[TO_.Dd_] is not null) {
      return GetUnitInt(obj[TO_.Dd_]);
    }

    return null;
  }

  private static int? GetUnitInt(JsonNode? node)
    => Common.JsonUtil.GetInt(node);

  private static void RemoveToolOrientationInputs(JsonObject? obj) {
    if (obj is null) return;
    foreach (var key in _preferredKeys) {
      _ = obj.Remove(key);
      SoftNcUtil.RemoveFlagFromArray(obj, key);
    }

    _ = obj.Remove(TO_.Dd_);
    SoftNcUtil.RemoveFlagFromArray(obj, SituFlag.IO_);
  }

  /// <summary>
  /// changeFromToolId is stored only when nonzero, so a record without it reads back as 0.
  /// </summary>
  private static void WriteToolHeightCompensation(JsonObject situ, string toolOrientation, int toolId, double hMillimeter, int changeFromToolId = 0) {
    var compensation = new JsonObject { [nameof(t.hMillimeter_)] = hMillimeter, [nameof(t.toolOrientation_)] = toolOrientation, [nameof(t.toolId_)] = toolId };
    if (changeFromToolId != 0) {
      compensation[nameof(t.changeFromToolId_)] = changeFromToolId;
    }
    situ[nameof(SituFlag.ToolHeightCompensation)] = compensation;
  }

  private static (string OrientationKey, int ToolId, int CompensationToolId)? GetNearestPreviousOrientationState(
    LazyLinkedListNode<SyntaxPiece> syntaxPieceNode
  ) {
    // Only the immediately previous piece is consulted. The result is null when it has no record
    // or the record has no orientation.
    var previousSitu = syntaxPieceNode.Previous?.Value.JsonObject[nameof(SituFlag.ToolHeightCompensation)]?.AsObject();
    string? orientationKey = previousSitu?[nameof(t.toolOrientation_)]?.GetValue<string>();
    if (orientationKey is null) {
      return null;
    }

    int toolId = previousSitu?[nameof(t.toolId_)]?.GetValue<int>() ?? 0;
    return (orientationKey, toolId, ReadCompensationToolId(previousSitu));
  }

  /// <summary>
  /// An IO_ record yields the tool it cancelled, a TO_, bO_ or CachedText318 record yields its
  /// toolId_, and anything else yields 0.
  /// </summary>
  internal static int ReadCompensationToolId(JsonObject? compensation) {
    string? orientationKey = compensation?[nameof(t.toolOrientation_)]?.GetValue<string>();
    if (orientationKey is null) {
      return 0;
    }

    if (orientationKey == SituFlag.IO_) {
      return compensation?[nameof(t.changeFromToolId_)]?.GetValue<int>() ?? 0;
    }

    if (_toolIdKeys.Contains(orientationKey)) {
      return compensation?[nameof(t.toolId_)]?.GetValue<int>() ?? 0;
    }

    return 0;
  }

}
