/*
 * Resolves Heidenhain RTCP commands (M128, FUNCTION TCPM) into a per-statement Tfh segment and a
 * tool-height transform. Build consumes the M128 entry, the Transform entry and the TCPM flag from
 * the statement's "soft" object. It then decides whether the statement switches RTCP on, switches
 * it off, or only carries the previous statement's state forward. State passes between statements
 * only through the Tfh segment each one holds, which GetRtcpState reads back, so statements must
 * be built in order with the previous node already built. The class keeps no configuration; its
 * XML members only let the factory recreate it.
 */
using Hi.Common.Collections;
using Hi.Common.XmlUtils;
using Hi.NcParsers.Dependencys;
using Hi.NcParsers.Syntaxs;
using Hi.Geom;
using DrameLio.Xyzabc;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Hi.NcParsers.LogicSyntaxs.Heidenhain;

public class HeidenhainRtcpSyntax : ISituNcSyntax, IMakeXmlSource
{
  public const string M128Term = "M128";
  public const string TcpmTerm = "FUNCTION TCPM";
  public const string FeedLimitKey = "FeedLimit";

  /// <summary>
  /// Registers a generator under XName; TryAdd leaves any existing registration for that name in
  /// place, and a null factory means XFactory.Default.
  /// </summary>
  public static void Reg(XFactory? factory = null)
  {
    factory ??= XFactory.Default;
    factory.Generators.TryAdd(XName,
      static (d, currentDirectory, baseUri, _, _) => new HeidenhainRtcpSyntax());
  }

  public static string XName => PathKey.HeidenhainRtcpSyntax;

  /// <summary>
  /// The syntax has no settings, so only an empty element is written, and the XElement constructor
  /// reads nothing from its source.
  /// </summary>
  public System.Xml.Linq.XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
  {
    return new System.Xml.Linq.XElement(XName);
  }
  public HeidenhainRtcpSyntax()
  {
  }
  public HeidenhainRtcpSyntax(System.Xml.Linq.XElement src)
  {
  }
  public string Name => XName;

  /// <summary>Transform セグメント内で元の RTCP 文を保持するキー。</summary>
  private static string OverrideFlagKey => MachineStateJsonUtil.OverrideFlag;

  /// <summary>Transform セグメント内の Rapid キー。</summary>
  private static string RapidKey => MachineStateJsonUtil.Rapid;

  /// <summary>
  /// RTCP 文（M128 / FUNCTION TCPM）の語彙集合。
  /// </summary>
  public static readonly string[] RtcpTerms = [M128Term, TcpmTerm];

  /// <summary>RTCP 文かを判定する（M128 / FUNCTION TCPM）。</summary>
  public static bool IsRtcpTerm(string? term)
    => term is not null && Array.IndexOf(RtcpTerms, term) >= 0;

  public void Build(LazyLinkedListNode<SyntaxPiece> syntaxPieceNode, List<INcDependency> ncDependencyList, NcDiagnosticProgress? ncDiagnosticProgress)
  {
    var operationJo = syntaxPieceNode.Value.JsonObject;

    var jo_soft = operationJo["soft"]?.AsObject();
    var toolMotionJo_rtcp = jo_soft?[M128Term]?.AsObject();
    var transformJo_override = jo_soft?[MachineStateJsonUtil.Transform]?.AsObject();

    // An "override" value of true marks the Transform entry as an explicit RTCP cancel rather than
    // an activation.
    bool isTransformSpec = transformJo_override?["override"]?.GetValue<bool>() ?? false;

    bool isRtcp = jo_soft != null
      ? SoftNcUtil.HasFlagInArray(jo_soft, MachineStateJsonUtil.TCPM)
      : false;

    // An M128 entry, or a Transform entry without override, counts as switching RTCP on.
    bool isToolState = toolMotionJo_rtcp != null || (transformJo_override != null && !isTransformSpec);

    // isNull means switching RTCP off: either a TCPM flag or a Transform entry with override set.
    bool isNull = isRtcp || isTransformSpec;

    var tilted_work_plane_angle = toolMotionJo_rtcp?[MachineStateJsonUtil.Abc];
    var FeedLimit = transformJo_override?[FeedLimitKey]?.GetValue<string>();

    // The spell of a newly switched-on segment is M128 when an M128 entry is present, otherwise
    // FUNCTION TCPM.
    var material = toolMotionJo_rtcp != null ? M128Term : TcpmTerm;
    // Consumed entries are removed before pruning so that containers they leave empty are dropped;
    // each null-forgiving use is covered because the removed entry was read from jo_soft.
    if (toolMotionJo_rtcp != null)
      jo_soft!.Remove(M128Term);
    if (transformJo_override != null)
      jo_soft!.Remove(MachineStateJsonUtil.Transform);
    if (isRtcp)
      SoftNcUtil.RemoveFlagFromArray(jo_soft!, MachineStateJsonUtil.TCPM);
    
    if ((toolMotionJo_rtcp != null || transformJo_override != null) || isRtcp)
      SoftNcUtil.PruneEmptyEntries(operationJo);

    // 両指定優先
    if (isToolState && isNull)
      isToolState = false;

    // The previous node's Tfh segment holds the state already resolved for it, which is how RTCP
    // state flows between statements; a first statement has no previous and gets null.
    var previousSenRtcpState = GetRtcpState(syntaxPieceNode.Previous?.Value.JsonObject);
    var currentSenRtcpState = GetRtcpState(operationJo);
    var isPreviousRtcpState = IsRtcpTerm(previousSenRtcpState?.Spell);
    var isCurrentRtcpState = IsRtcpTerm(currentSenRtcpState?.Spell);

    // プログラム終端で RTCP 停止、かつ direct な RTCP 設定無し
    if (isPreviousRtcpState && !isToolState && ProgramEndSyntax.IsResetEdge(syntaxPieceNode))
      isNull = true;

    if (isNull)
    {
      // When neither the previous nor the current statement is in RTCP there is nothing to cancel,
      // so the statement is left untouched.
      if (!isPreviousRtcpState && !isCurrentRtcpState)
        return;

      var role = isCurrentRtcpState ? currentSenRtcpState!.Value : previousSenRtcpState!.Value;
      // Values come from the current segment only when it is a non-RTCP Transform segment.
      // Example: the previous segment is M128 with tool length 50, and the current statement has
      // no segment. Both role and effective are then the previous state, the spell becomes
      // Transform, and height compensation is applied for 50.
      var effective = (isCurrentRtcpState || currentSenRtcpState?.Spell != MachineStateJsonUtil.Transform) ? role : currentSenRtcpState!.Value;
      AddOrReplaceTransformSegment(
        operationJo,
        role.OverrideFlag ?? MachineStateJsonUtil.Transform,
        effective.ToolLength,
        effective.GearLevel,
        effective.Rapid,
        overrideFlag: null,
        tiltedWorkPlaneAngleJson: null);
      ToolHeightOffsetSyntax.ApplyHeightCompensation(operationJo, effective.ToolLength);
      return;
    }

    if (isToolState)
    {
      if (ncDiagnosticProgress is not null)
      {
        if (FeedLimit is not null)
        {
          // unsupported: rtcp制御停止時の送りの制限
          ncDiagnosticProgress.UnsupportedWarningFmt(
            syntaxPieceNode.Value,
            PathKey.UnsupportedWarning,
            $"RTCP disabling control for feedrates {FeedLimit}");

          // A FeedLimit starting with F, in any case, gets a second warning because it names a
          // feed value.
          if (Regex.IsMatch(FeedLimit, "^F.*", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
          {
            // unsupported: 送り速度が Fxxx なら、別途処理が必要
            ncDiagnosticProgress.UnsupportedWarning(
              syntaxPieceNode.Value,
              PathKey.UnsupportedWarning,
              PathKey.SpecialWarningFIsNumeric);
          }
        }
      }

      // 直近の RTCP 状態を取得する
      // 傾き角度指定が無い文は直前の RTCP 文の傾き角度を引き継ぐ
      var TauOfTcpm_or_OfM128 = currentSenRtcpState ?? previousSenRtcpState;
      
      // If the latest state is itself an RTCP statement, its stored OverrideFlag is reused;
      // otherwise its spell, such as Transform, is kept as the override flag of the new segment.
      var Spell = IsRtcpTerm(TauOfTcpm_or_OfM128?.Spell) ? TauOfTcpm_or_OfM128?.OverrideFlag : TauOfTcpm_or_OfM128?.Spell;
      // Tilt angle precedence: this statement's Abc, then the previous RTCP statement's Abc, then
      // none, so an M128 without an angle after a tilted TCPM inherits that tilt.
      var tiltedWorkPlaneAngleJson = tilted_work_plane_angle?.DeepClone() ?? 
                                     (isPreviousRtcpState ? previousSenRtcpState!.Value.Abc?.DeepClone() : null);
      
      AddOrReplaceTransformSegment(
        operationJo,
        material,
        TauOfTcpm_or_OfM128 is {ToolLength: var toolLength} ? toolLength : default,
        TauOfTcpm_or_OfM128 is {GearLevel: var gearLevel} ? gearLevel : default,
        TauOfTcpm_or_OfM128 is {Rapid: var rapid} ? rapid : default,
        Spell,
        tiltedWorkPlaneAngleJson);
    }
    else if (isPreviousRtcpState)
    {
      // 直接指定または遷移の「解除」行
      if (currentSenRtcpState?.Spell == MachineStateJsonUtil.Transform)
      {
        // 解除行の値を採用し、RTCP 文の Abc を引き継ぐ。
        AddOrReplaceTransformSegment(
          operationJo,
          previousSenRtcpState!.Value.Spell,
          currentSenRtcpState.Value.ToolLength,
          currentSenRtcpState.Value.GearLevel,
          currentSenRtcpState.Value.Rapid,
          MachineStateJsonUtil.Transform,
          previousSenRtcpState.Value.Abc?.DeepClone());
      }
      else if (currentSenRtcpState is null)
      {
        // RTCP 文の値と Abc を Transform セグメントとして引き継ぐ。
        AddOrReplaceTransformSegment(
          operationJo,
          previousSenRtcpState!.Value.Spell,
          previousSenRtcpState.Value.ToolLength,
          previousSenRtcpState.Value.GearLevel,
          previousSenRtcpState.Value.Rapid,
          previousSenRtcpState.Value.OverrideFlag,
          previousSenRtcpState.Value.Abc?.DeepClone());
      }
      else
      {
        // The current segment has some other spell, so it is kept and no height transform is
        // added.
        return;
      }
    }
    else
    {
      // No RTCP before and none requested now, so the statement is not changed.
      return;
    }

    // Only branches that wrote an RTCP segment reach this point; the tool length read back from
    // it, or 0 if missing, sizes the height offset.
    var jo_transform = operationJo[MachineStateJsonUtil.Tfh]?.AsObject();
    var tool_length = jo_transform?[MachineStateJsonUtil.TL]?.GetValue<double>() ?? 0;
    var machine_axis_config = ncDependencyList.OfType<IMachineAxisConfig>().FirstOrDefault();
    var didAbcChange = ProgramXyzUtil.DidAbcChange(syntaxPieceNode, machine_axis_config);

    var machineKinematics = ncDependencyList.OfType<IMachineKinematics>().FirstOrDefault();

    // tool 長さを軸方向に沿ってずらした 相対変換
    var abc = PivotTransformUtil.ResolveEndpointAbc(syntaxPieceNode, machine_axis_config);
    // Without kinematics the offset is a plain shift along Z: a tool length of 50 gives a
    // translation of (0, 0, 50).
    var mat = machineKinematics != null
      ? TransformationUtil.MakeToolHeightMat(machineKinematics, abc, tool_length)
      : new mat4d_t { Trans = vec3d_t.UnitZ * tool_length };

    // The spell tells statements where ABC changes apart from those where it stays the same.
    var name = didAbcChange
      ? MachineStateJsonUtil.RtcpHeightOffsetTransformSpell
      : MachineStateJsonUtil.RtcpPivotOffsetTransformSpell;

    TransformationUtil.AddOrReplaceTransform(
      operationJo,
      MachineStateJsonUtil.Tfh,
      name,
      mat);
  }

  /// <summary>
  /// operationJo の Transform セグメントを（ToolLength, Spell, GearLevel, OverrideFlag, Rapid, Abc 込みで）差し替える。
  /// null は「指定無し」。
  /// </summary>
  private static void AddOrReplaceTransformSegment(
    JsonObject jo, string spell, double toolLength, int gearLevel, double? rapid,
    string? overrideFlag, JsonNode? tiltedWorkPlaneAngleJson)
  {
    // A fresh object replaces the whole segment, so no key from an older segment survives; the
    // optional fields are written only when they are non-null.
    var segment = new JsonObject
    {
      {MachineStateJsonUtil.TL, toolLength},
      {MachineStateJsonUtil.Spell, spell},
      {MachineStateJsonUtil.RangeIndex, gearLevel},
    };
    if (overrideFlag is not null)
      segment[OverrideFlagKey] = overrideFlag;
    if (rapid.HasValue)
      segment[RapidKey] = rapid.Value;
    if (tiltedWorkPlaneAngleJson is not null)
      segment[MachineStateJsonUtil.Abc] = tiltedWorkPlaneAngleJson;

    jo[MachineStateJsonUtil.Tfh] = segment;
  }

  /// <summary>
  /// 文から Transform セグメントの状態（Spell / ToolLength / GearLevel / Rapid / OverrideFlag / Abc）を読み取る。
  /// Transform セグメントを持たない文は null。
  /// </summary>
  private static (string Spell, double ToolLength, int GearLevel, double? Rapid, string? OverrideFlag, JsonNode? Abc)? GetRtcpState(JsonObject? jo)
  {
    var seg = jo?[MachineStateJsonUtil.Tfh]?.AsObject();
    var spell = seg?[MachineStateJsonUtil.Spell]?.GetValue<string>();
    if (spell is null)
      return null;

    return (
      spell,
      seg![MachineStateJsonUtil.TL]?.GetValue<double>() ?? 0,
      seg[MachineStateJsonUtil.RangeIndex]?.GetValue<int>() ?? 0,
      SoftNcUtil.GetMachineStateDouble(seg, RapidKey),
      seg[OverrideFlagKey]?.GetValue<string>(),
      seg[MachineStateJsonUtil.Abc]);
  }
}
