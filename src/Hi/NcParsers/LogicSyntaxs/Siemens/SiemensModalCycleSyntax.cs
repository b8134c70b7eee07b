/*
 * Turns a Siemens programming-assistant entry (a modal cycle call with SETVALS values) into cycle
 * state on a syntax piece. Build reads the assistant object from the soft nested object. When that
 * object is absent, Build copies the previous piece's carried-over entry, unless the piece is a
 * reset edge. When present, Build consumes the object and parses the value strings into nullable
 * doubles. It then dispatches on the upper-cased type to one of three builders, which share
 * BuildCycleAttrs, and stores the result through CycleFeedProcessor.SetCycleState. Unparsable
 * values, an unknown type or rejected values instead record the type as an over-state carried-over
 * entry.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json.Nodes;
using System.Xml.Linq;
using App.Motion;
using Hi.Common.Collections;
using Hi.Common.XmlUtils;
using Hi.NcParsers.Dependencys;
using Hi.NcParsers.Syntaxs;

namespace Hi.NcParsers.LogicSyntaxs.Siemens;

/// <summary>
/// Siemens 编程助手（Programming Assistant）语句。
/// 当前支持 MCALL 模态循环调用（SETVALS + MC* + CALL）。
/// </summary>
public class SiemensModalCycleSyntax : ISituNcSyntax
{
    /// <summary>
    /// Positions in the parsed SETVALS list; the builders also read positions 5, 6 and 11 directly.
    /// </summary>
    private const int RetractPlaneIndex = 0;
    private const int ReferencePlaneIndex = 1;
    private const int SafetyDistanceIndex = 2;
    private const int FinalDepthIndex = 3;
    private const int RelativeDepthIndex = 4;

    public static void Reg(XFactory factory = null!)
    {
        // A null argument falls back to the default factory; TryAdd keeps any existing generator
        // for this name.
        factory ??= XFactory.Default;
        factory.Generators.TryAdd(XName, (ele, _, _, _, _) => new SiemensModalCycleSyntax());
    }

    public static string XName => Identifiers.SiemensModalCycleSyntax;

    public SiemensModalCycleSyntax() { }

    public SiemensModalCycleSyntax(XElement src) { }

    public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
    {
        return new XElement(XName);
    }

    public string Name => XName;

    public void Build(LazyLinkedListNode<SyntaxPiece> syntaxPieceNode, List<INcDependency> ncDependencyList, NcDiagnosticProgress? ncDiagnosticProgress)
    {
        var jo = syntaxPieceNode.Value.JsonObject;
        var soft = SoftNcUtil.GetNestedObject(jo);
        var c = soft?[Identifiers.ProgrammingAssistant] as JsonObject;
        if (c == null)
        {
            // Propagates the carried-over cycle from the previous piece; at a reset edge nothing
            // is copied, so the cycle stops.
            if (!ProgramEndSyntax.IsResetEdge(syntaxPieceNode))
            {
                var previousG = syntaxPieceNode.Previous?.Value.JsonObject?[Identifiers.carriedover] as JsonObject;
                if (previousG != null)
                    jo[Identifiers.carriedover] = previousG.DeepClone();
            }
            return;
        }

        var type = c[Identifiers.PaType]?.GetValue<string>();
        var vals = c[Identifiers.PaVals] as JsonArray;
        var pos = syntaxPieceNode.Value;

        // The assistant entry is removed before branching, so every path below consumes it.
        soft!.Remove(Identifiers.ProgrammingAssistant);
        SoftNcUtil.PruneEmptyEntries(jo);

        if (type == null)
        {
            Hi.Common.JsonUtil.CallJsonArrayByPath(SoftNcUtil.GetOrCreateNestedObject(jo), [App.Localization.StringTable.CachedText306()]).Add(App.Localization.StringTable.CachedText506());
            // With no type, a string-table text is appended to an array in the soft object and the
            // cycle state is reinitialised with null.
            CycleFeedProcessor.InitCycleState(jo, null);
            return;
        }

        // A single non-numeric value rejects the whole list, while blank values only become null
        // positions.
        if (!TryParseVals(vals, out var parsed))
        {
            ncDiagnosticProgress?.UnsupportedWarningFmt(pos, Identifiers.SupportError,
                $"Siemens programming assistant '{type}' has unsupported SETVALS values, ignored.");
            CarryModalCycle(jo, type);
            return;
        }

        var code = type.ToUpperInvariant();
        JsonObject? attrs;
        string? carryCode;
        // The upper-cased type is compared against the code constants.
        switch (code)
        {
            // These two codes share one builder, which tells them apart by a case-insensitive
            // comparison of the original type.
            case Identifiers.MccosCode:
            case Identifiers.MccoCode:
            {
                (carryCode, attrs) = BuildCoordCompensation(type, parsed, pos, ncDiagnosticProgress);
                break;
            }
            case Identifiers.MccotCode:
            {
                (carryCode, attrs) = BuildCoordAngleCompensation(parsed, pos, ncDiagnosticProgress);
                break;
            }
            case Identifiers.MccotCode2:
            {
                (carryCode, attrs) = BuildCoordAngleScalingCompensation(parsed, pos, ncDiagnosticProgress);
                break;
            }
            default:
                ncDiagnosticProgress?.UnsupportedWarningFmt(pos, Identifiers.SupportError,
                    $"Siemens programming assistant '{type}' is not supported, ignored.");
                CarryModalCycle(jo, type);
                return;
        }

        // A builder returns null attributes after it has already warned, so only the carry-over
        // entry is recorded.
        if (attrs == null)
        {
            CarryModalCycle(jo, type);
            return;
        }
        CycleFeedProcessor.SetCycleState(jo, carryCode, Identifiers.named_attrs, attrs);
    }

    /// <summary>
    /// Marks the cycle type as carried over with the over-state flag; the entry has no attributes.
    /// </summary>
    private static void CarryModalCycle(JsonObject jo, string type)
    {
        jo[Identifiers.carriedover] = new JsonObject
        {
            [Identifiers.name] = type,
            [Identifiers.as_overstate] = true,
        };
    }

    private (string? carryCode, JsonObject? attrs) BuildCoordCompensation(string type, List<double?> v, SyntaxPiece pos, NcDiagnosticProgress? diag)
    {
        var attrs = BuildCycleAttrs(type, v, pos, diag);
        if (attrs is null)
            return (null, null);

        var stepAngle = At(v, 5);
        var isMcco = string.Equals(type, Identifiers.MccoCode, StringComparison.OrdinalIgnoreCase);
        // The step angle is kept only for the MCCO code and only when positive, scaled by 1000.
        // For example, 1.5 becomes 1500.
        if (isMcco && stepAngle is not null && stepAngle.Value > 0)
            attrs[Identifiers.stepAngle] = stepAngle.Value * 1000;

        return (isMcco ? Identifiers.mcco : Identifiers.mccos, attrs);
    }

    private (string? carryCode, JsonObject? attrs) BuildCoordAngleCompensation(List<double?> v, SyntaxPiece pos, NcDiagnosticProgress? diag)
    {
        var attrs = BuildCycleAttrs(Identifiers.MccotCode, v, pos, diag);
        if (attrs is null)
            return (null, null);

        var referencePlane = At(v, ReferencePlaneIndex);
        var depth = At(v, 5);
        var relativeDepth = At(v, 6);

        // Depth at position 5 takes priority over the relative depth at position 6. For example, a
        // reference plane of 10 and a depth of -20 give 30.
        double? value = null;
        if (depth is not null && referencePlane is not null)
            value = Math.Abs(referencePlane.Value - depth.Value);
        else if (relativeDepth is not null)
            value = Math.Abs(relativeDepth.Value);

        // Because the value is an absolute value, this rejects a missing value, zero and NaN.
        if (value is null || !(value.Value > 0))
        {
            diag?.UnsupportedWarning(pos, Identifiers.ConsistencyError,
                Identifiers.SiemensModalCycleSyntaxUnsupportedAngleCoord);
            return (null, null);
        }

        attrs[Identifiers.mccot] = value.Value;
        var rotationDirection = At(v, 11);
        // Only an exact 0 at position 11 selects the positive code; a missing value or any other
        // number selects the negative one.
        var carryCode = rotationDirection == 0 ? Identifiers.mccotPositive : Identifiers.mccotNegative;
        return (carryCode, attrs);
    }

    private (string? carryCode, JsonObject? attrs) BuildCoordAngleScalingCompensation(List<double?> v, SyntaxPiece pos, NcDiagnosticProgress? diag)
    {
        var attrs = BuildCycleAttrs(Identifiers.MccotCode2, v, pos, diag);
        if (attrs is null)
            return (null, null);

        var stepAngle = At(v, 5);
        var stepScaling = At(v, 6);

        // Step scaling is stored only when positive; the carry code depends on the step angle
        // alone.
        if (stepScaling is not null && stepScaling.Value > 0)
            attrs[Identifiers.stepScaling] = stepScaling.Value;

        string carryCode;
        if (stepAngle is not null && stepAngle.Value > 0)
        {
            attrs[Identifiers.stepAngle] = stepAngle.Value * 1000;
            carryCode = Identifiers.mccotStepSc;
        }
        else
        {
            carryCode = Identifiers.mccotSc;
        }
        return (carryCode, attrs);
    }

    /// <summary>
    /// Builds the attributes shared by all three builders: a section distance and the bottom Z. It
    /// returns null with a warning when the reference plane or both depth values are missing.
    /// </summary>
    private JsonObject? BuildCycleAttrs(string type, List<double?> v, SyntaxPiece pos, NcDiagnosticProgress? diag)
    {
        var referencePlane = At(v, ReferencePlaneIndex);
        var safetyDistance = At(v, SafetyDistanceIndex);
        var finalDepth = At(v, FinalDepthIndex);
        var relativeDepth = At(v, RelativeDepthIndex);

        if (referencePlane is null)
        {
            diag?.UnsupportedWarningFmt(pos, Identifiers.ConsistencyError,
                $"Siemens programming assistant '{type}' is missing required angle, ignored.");
            return null;
        }

        // Final depth wins; otherwise the bottom is the reference plane minus the relative depth.
        // For example, a reference of 10 and a relative depth of 25 give -15.
        var bottom = finalDepth ?? (relativeDepth is not null ? (double?)(referencePlane.Value - relativeDepth.Value) : null);
        if (bottom is null)
        {
            diag?.UnsupportedWarningFmt(pos, Identifiers.ConsistencyError,
                $"Siemens programming assistant '{type}' is missing practical or programmable radius, ignored.");
            return null;
        }

        // The sign of the safety distance is ignored. For example, a reference of 10 and a safety
        // distance of -2 give 12.
        var sectionDistance = referencePlane.Value + Math.Abs(safetyDistance ?? 0);

        return new JsonObject
        {
            [Identifiers.sectionDistance] = sectionDistance,
            [Identifiers.Z] = bottom.Value,
        };
    }

    /// <summary>
    /// Indexes past the end read as null, so a short list behaves like one with trailing blanks.
    /// </summary>
    private static double? At(List<double?> v, int index) => index < v.Count ? v[index] : null;

    private static bool TryParseVals(JsonArray? vals, out List<double?> vs)
    {
        vs = new List<double?>();
        // Missing values count as success with an empty list, which BuildCycleAttrs then rejects
        // for lacking a reference plane.
        if (vals == null) return true;
        foreach (var node in vals)
        {
            var text = node?.GetValue<string>()?.Trim();
            if (string.IsNullOrEmpty(text))
            {
                vs.Add(null);
                continue;
            }
            // Parsing uses the invariant culture, so a dot is always the decimal separator.
            if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value)) return false;
            vs.Add(value);
        }
        return true;
    }
}
