/*
 * Turns a circular-move block held in a piece's JSON situation into a motion block. Build skips
 * pieces that already carry a motion or an occupied motion event, or whose flags hold none of the
 * CachedText329, CachedText330, CachedText331 or CrTag values. The direction code comes from the
 * piece's CachedText306 flag array, or else from the ArcDirectionKey record of the previous piece,
 * which is the shape WriteIDllCapture writes. The arc centre is then derived either from the CrTag
 * radius or from the per-axis values. After that, the consumed flags are cleared and
 * CircularMotionMath.WriteMotionBlock writes the result.
 */
using App.Motion;
using Hi.Geom;
using Hi.NcParsers.Syntaxs;
using Hi.NcParsers.LogicSyntaxs.Siemens;
using Hi.Common;
using Hi.Common.Messages;
using Hi.Common.Collections;
using Hi.Common.XmlUtils;
using System;
using System.Xml.Linq;
using Hi.NcParsers;
using Hi.NcParsers.Dependencys;
using System.Text.Json.Nodes;
using System.Collections.Generic;
using MathNet.Numerics.LinearAlgebra;
using Hi.NcParsers.Keywords.Siemens;

#nullable enable
namespace Hi.NcParsers.LogicSyntaxs.Siemens;

public class SiemensCircularMotionSyntax : ISituNcSyntax {
  /// <summary>
  /// Holds the two direction codes. Explicit and previous-piece lookups both match against these
  /// entries ignoring case.
  /// </summary>
  private static readonly string[] _allPlaneSelects = [App.Localization.StringTable.ClockwiseCode(), App.Localization.StringTable.CounterClockwiseCode()];

  /// <summary>
  /// PlaneSelectSyntax is registered first because Build reads the plane normal through it. TryAdd
  /// keeps any generator already registered under XName, so repeated calls do no harm.
  /// </summary>
  public static void Reg(XFactory? factory = null) {
    factory ??= XFactory.Default;
    PlaneSelectSyntax.Reg(factory);
    _ = factory.Generators.TryAdd(
      XName,
      (XElement src, string baseDirectory, string relFile, IProgress<IMessage>? toolProgress, object?[] otherParams) => new SiemensCircularMotionSyntax(src)
    );
  }

  public static string XName => nameof(SiemensCircularMotionSyntax);
  public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly = false)
    => new(XName);
  public SiemensCircularMotionSyntax() { }
  /// <summary>
  /// The XML source carries no settings, so src is ignored.
  /// </summary>
  public SiemensCircularMotionSyntax(XElement src) { }

  public string Name => XName;

  public void Build(LazyLinkedListNode<SyntaxPiece> syntaxPieceNode, List<INcDependency> ncDependencyList, NcDiagnosticProgress ncDiagnosticProgress) {
    var situ = syntaxPieceNode.Value.JsonObject;
    // A piece already holding a motion or an occupied motion event was claimed by another syntax
    // and is left untouched.
    if (situ[App.Localization.StringTable.MotionKey()] != null) return;
    if (SoftNcUtil.GetOccupiedMotionEventForm(situ) != null) return;
    var flags = situ[App.Localization.StringTable.CachedText293()]?.AsObject();
    if (!HasCircleEndpointData(flags)) return;

    string? planeSelectKey = GetExplicitPlaneSelectKey(flags);
    // An explicit code in this piece wins; otherwise the direction carries over from the previous
    // piece. With neither, the block is not treated as a circle.
    string? planeSelect = planeSelectKey ?? GetPreviousPlaneSelectKey(syntaxPieceNode);
    if (planeSelect is null) return;

    // Only an explicit code is consumed from the flag array. Both codes are removed, so a block
    // listing the same code twice leaves nothing behind.
    if (planeSelectKey is not null) {
      foreach (var key in _allPlaneSelects) {
        if (flags != null) SoftNcUtil.RemoveFlagFromArray(flags, key);
      }
      SoftNcUtil.PruneEmptyEntries(situ);
    }

    bool clockwise = planeSelect.Equals(_allPlaneSelects[1], StringComparison.OrdinalIgnoreCase);
    int planeNormalDir = PlaneSelectSyntax.GetPlaneNormalDir(situ);

    vec3d_t programXyz_start = ProgramXyzUtil.GetLastProgramXyz(syntaxPieceNode);
    // Without a target the end equals the start. When the target key was missing, the start is
    // written as target and machining position so later steps always find both keys.
    vec3d_t programXyz_end = SoftNcUtil.GetVec3d(situ, App.Localization.StringTable.TargetXyzKey(), syntaxPieceNode.Value, ncDiagnosticProgress) ?? programXyz_start;
    if (situ[App.Localization.StringTable.TargetXyzKey()] is null) {
      SoftNcUtil.SetVec3d(situ, App.Localization.StringTable.TargetXyzKey(), programXyz_end);
      var composedTransform = TransformationUtil.GetComposedTransform(situ);
      SoftNcUtil.SetVec3d(situ, App.Localization.StringTable.MachiningXyzKey(), programXyz_end * composedTransform);
    }

    // A CrTag radius takes precedence over the axis values below. Each parse reports its own
    // diagnostics on malformed text.
    var radius = SoftNcUtil.GetParsedDouble(flags, SiemensKeywords.CrTag, syntaxPieceNode.Value, ncDiagnosticProgress);
    var radiusX = SoftNcUtil.GetParsedDouble(flags, App.Localization.StringTable.CachedText329(), syntaxPieceNode.Value, ncDiagnosticProgress);
    var radiusY = SoftNcUtil.GetParsedDouble(flags, App.Localization.StringTable.CachedText330(), syntaxPieceNode.Value, ncDiagnosticProgress);
    var radiusZ = SoftNcUtil.GetParsedDouble(flags, App.Localization.StringTable.CachedText331(), syntaxPieceNode.Value, ncDiagnosticProgress);
    double? arcOrientation = SoftNcUtil.GetParsedDouble(flags, nameof(ArcImcValueFlags.CAO_), syntaxPieceNode.Value, ncDiagnosticProgress);
    // The CAO_ value is truncated toward zero, so 2.7 becomes 2.
    int? arcDirForward = arcOrientation is null ? null : (int)arcOrientation.Value;

    // This is true when start and end agree within 1e-06 on every axis except the plane-normal
    // axis.
    bool semicircularNormal = CircularMotionMath.IsSameExceptAxis(programXyz_start, programXyz_end, planeNormalDir, 1e-06);

    vec3d_t bArcCenterBase;
    if (radius is not null) {
      if (semicircularNormal) {
        // With a radius, that endpoint case cannot be resolved. A validation error is raised and
        // only the direction capture is kept, which leaves the flags in place.
        ncDiagnosticProgress?.ValidationError(syntaxPieceNode.Value, nameof(nc.CircularWarnings), nameof(nc.CircularWarnings_SemicircularRadiusMismatch));
        WriteIDllCapture(situ, planeSelect);
        return;
      }
      bArcCenterBase = CircularMotionMath.ComputeArcCenter(programXyz_start, programXyz_end, planeNormalDir, clockwise, radius.Value);
    } else {
      // With no radius and no axis values, only the direction is recorded so that later pieces can
      // inherit it.
      if (radiusX is null && radiusY is null && radiusZ is null) {
        WriteIDllCapture(situ, planeSelect);
        return;
      }
      var axisModes = situ[nameof(SituFlag.AxisDistanceModes_)]?.AsObject();
      bool incrementalX = axisModes?[App.Localization.StringTable.CachedText329()]?.GetValue<string>() == nameof(MppSituFlag.IC_);
      bool incrementalY = axisModes?[App.Localization.StringTable.CachedText330()]?.GetValue<string>() == nameof(MppSituFlag.IC_);
      bool incrementalZ = axisModes?[App.Localization.StringTable.CachedText331()]?.GetValue<string>() == nameof(MppSituFlag.IC_);
      // If any axis is in IC_ distance mode, ComputeAxisOffsets receives the per-axis incremental
      // flags; otherwise OffsetPoint is used. Missing axis values are passed as NaN.
      bArcCenterBase = incrementalX || incrementalY || incrementalZ
        ? CircularMotionMath.ComputeAxisOffsets(
            programXyz_start, planeNormalDir,
            radiusX ?? double.NaN, radiusY ?? double.NaN, radiusZ ?? double.NaN,
            incrementalX, incrementalY, incrementalZ)
        : CircularMotionMath.OffsetPoint(
            programXyz_start, planeNormalDir,
            radiusX ?? double.NaN, radiusY ?? double.NaN, radiusZ ?? double.NaN);
    }
    // Only the axis-value path reaches here with semicircularNormal true. For example, CAO_ 2 plus
    // the endpoint case gives 3, while no CAO_ and no endpoint case gives 0.
    int sYN_N = (arcDirForward ?? 0) + (semicircularNormal ? 1 : 0);

    // Clearing happens only on this success path, so the early returns above leave the flags for
    // any later handling.
    ClearTemporaryFlags(flags);
    SoftNcUtil.PruneEmptyEntries(situ);
    CircularMotionMath.WriteMotionBlock(situ, planeSelect, bArcCenterBase, clockwise, sYN_N);
  }

  /// <summary>
  /// Stores the direction code under ArcDirectionKey/MotionNameKey, the same path
  /// GetPreviousPlaneSelectKey reads from the preceding piece.
  /// </summary>
  private static void WriteIDllCapture(JsonObject situ, string stage) {
    situ[App.Localization.StringTable.ArcDirectionKey()] = new JsonObject {
      [App.Localization.StringTable.MotionNameKey()] = stage
    };
  }

  private static bool HasCircleEndpointData(JsonObject? obj) {
    if (obj is null) {
      return false;
    }

    return obj[App.Localization.StringTable.CachedText329()] != null ||
           obj[App.Localization.StringTable.CachedText330()] != null ||
           obj[App.Localization.StringTable.CachedText331()] != null ||
           obj[SiemensKeywords.CrTag] != null;
  }

  private static void ClearTemporaryFlags(JsonObject? obj) {
    if (obj is null) {
      return;
    }

    _ = obj.Remove(App.Localization.StringTable.CachedText329());
    _ = obj.Remove(App.Localization.StringTable.CachedText330());
    _ = obj.Remove(App.Localization.StringTable.CachedText331());
    _ = obj.Remove(SiemensKeywords.CrTag);
    _ = obj.Remove(nameof(ArcImcValueFlags.CAO_));
  }

  /// <summary>
  /// Scans the CachedText306 array in order and returns the canonical _allPlaneSelects entry for
  /// the first match. Null items are skipped.
  /// </summary>
  private static string? GetExplicitPlaneSelectKey(JsonObject? obj) {
    if (obj is null) {
      return null;
    }

    var array = obj[App.Localization.StringTable.CachedText306()] as JsonArray;
    if (array is null) {
      return null;
    }

    foreach (var item in array) {
      string? text = item?.GetValue<string>();
      if (text is null) {
        continue;
      }

      foreach (var selector in _allPlaneSelects) {
        if (text.Equals(selector, StringComparison.OrdinalIgnoreCase)) {
          return selector;
        }
      }
    }

    return null;
  }

  /// <summary>
  /// Only the immediately previous piece is read. The stored text is returned as written, so its
  /// case may differ from _allPlaneSelects; Build compares ignoring case.
  /// </summary>
  private static string? GetPreviousPlaneSelectKey(LazyLinkedListNode<SyntaxPiece> syntaxPieceNode) {
    var previousPlaneSelect = syntaxPieceNode.Previous?.Value.JsonObject[App.Localization.StringTable.ArcDirectionKey()]?.AsObject();
    string? key = previousPlaneSelect?[App.Localization.StringTable.MotionNameKey()]?.GetValue<string>();
    if (key is null) {
      return null;
    }

    foreach (var selector in _allPlaneSelects) {
      if (key.Equals(selector, StringComparison.OrdinalIgnoreCase)) {
        return key;
      }
    }

    return null;
  }
}
