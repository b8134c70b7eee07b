/*
 * When a piece is flagged as a tool change and its program tool id differs from the previous
 * flagged change, this code moves the machine to the configured tooling position before the change
 * takes effect. Build walks back through the linked pieces to find the previous flagged change. It
 * gets the pre-change point and cutter direction from TryResolvePreChangePosture and merges the
 * tooling config with them, axis by axis. If anything moved beyond the threshold, it writes a
 * request entry holding the tooling coordinates and rotary values. It also stores the tooling
 * point mapped through the inverse composed transform.
 */
using Hi;
using Hi.Common.XmlUtils;
using Hi.Geom;
using Hi.Common;
using Hi.Common.Collections;
using Hi.NcParsers.Syntaxs;
using Hi.NcParsers.Dependencys;
using App.Localization;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Xml.Linq;

namespace Hi.NcParsers.LogicSyntaxs;

/// <summary>
/// 工具起刀交换 MC 到达时，换刀点坐标与换向旋轴提前生效（编中间 MC）
/// </summary>
public class ToolChangeMotionSyntax : ISituNcSyntax
{
    /// <summary>
    /// Registers a generator under XName in the given factory or the default one; TryAdd keeps any
    /// generator already registered for that name.
    /// </summary>
    public static void Reg(XFactory? factory = null)
    {
        if (factory == null)
            factory = XFactory.Default;
        factory.Generators.TryAdd(XName, (el, _, _, _, _) => new ToolChangeMotionSyntax());
    }
    public static string XName { get => StringTable.CachedString3666(); }
    public XElement MakeXmlSource(string baseDirectory, string relFile
        , bool exhibitionOnly)
    {
        return new XElement(XName);
    }

    public string Name => XName;
    /// <summary>换刀起刀 MC 的换向旋轴阈值（度）</summary>
    private const double AngleEqualityThresholdDeg = 1e-9;

    public void Build(LazyLinkedListNode<SyntaxPiece> syntaxPieceNode
        , List<INcDependency> ncDependencyList, NcDiagnosticProgress? ncDiagnosticProgress)
    {
        var json = syntaxPieceNode.Value.JsonObject;
        var toolChange = json[StringTable.CachedString793()]?.AsObject();
        if (toolChange is null)
            return;
        // Only pieces whose change flag is true go on; a missing flag counts as false.
        if (!(toolChange[StringTable.CachedString794()]?.GetValue<bool>() ?? false))
            return;
        var currentProgramId = toolChange[StringTable.CachedString820()];
        if (currentProgramId is null)
            return;

        var toolingConfig = ncDependencyList.OfType<IToolingMcConfig>().FirstOrDefault();
        if (toolingConfig is null)
            return;

        // With no earlier flagged change the piece still proceeds, so the first change in a
        // program always counts as a swap.
        var prevProgramId = FindPreviousReqToolChangeProgramId(syntaxPieceNode);
        if (prevProgramId is not null && JsonNode.DeepEquals(currentProgramId, prevProgramId))
            return; // 非起刀交换

        var axisConfig = ncDependencyList.OfType<IMachineAxisConfig>().FirstOrDefault();
        // Without a resolvable pre-change point there is nothing to compare against, so the piece
        // is left untouched.
        if (!TryResolvePreChangePosture(json, syntaxPieceNode, axisConfig
                , out vec3d_t currentXyz, out vec3d_t cutterDir))
            return;

        // An axis the config returns as null or NaN keeps its current coordinate. For example,
        // tooling X NaN with current X 12.5 gives X 12.5, so there is no motion on that axis.
        var toolingXyz = new vec3d_t(
            ReplaceIfAttributeValueInvalid(toolingConfig.GetToolingPosition(StringTable.CachedText152()), currentXyz.X),
            ReplaceIfAttributeValueInvalid(toolingConfig.GetToolingPosition(StringTable.CachedText153()), currentXyz.Y),
            ReplaceIfAttributeValueInvalid(toolingConfig.GetToolingPosition(StringTable.CachedText154()), currentXyz.Z));

        var rotaryUpdates = new List<(string Axis, double Value)>();
        if (axisConfig is not null)
        {
            // Rotary axes without a configured tooling value are skipped. The others are queued
            // unless the matching cutter-direction component, in degrees, already equals the
            // target.
            foreach (var axis in RotaryAxisUtil.GetRotaryAxes(axisConfig))
            {
                var value = toolingConfig.GetToolingPosition(axis);
                if (value is not { } valueNotNull || double.IsNaN(valueNotNull))
                    continue;
                var unsigned = axis switch
                {
                    var a when a == StringTable.CachedText155() => cutterDir.X,
                    var a when a == StringTable.CachedText156() => cutterDir.Y,
                    var a when a == StringTable.CachedText157() => cutterDir.Z,
                    _ => double.NaN
                };
                // An axis with no matching direction component yields NaN here, so it is always
                // queued.
                var rawDeg = double.IsNaN(unsigned) ? double.NaN : MathUtil.ToDeg(unsigned);
                if (!double.IsNaN(rawDeg) && Math.Abs(rawDeg - valueNotNull) <= AngleEqualityThresholdDeg)
                    continue;
                rotaryUpdates.Add((axis, valueNotNull));
            }
        }

        // The same 1e-9 tolerance serves both coordinates and angles. The piece is left unchanged
        // only when no XYZ component differs by more than it and no rotary axis is queued.
        if (!(Math.Abs(toolingXyz.X - currentXyz.X) > AngleEqualityThresholdDeg
            || Math.Abs(toolingXyz.Y - currentXyz.Y) > AngleEqualityThresholdDeg
            || Math.Abs(toolingXyz.Z - currentXyz.Z) > AngleEqualityThresholdDeg)
            && rotaryUpdates.Count == 0)
            return;

        // Drops the piece's existing entry under the key that the request object below reuses.
        json.Remove(StringTable.CachedText294());

        var reqAxisSpindle = new JsonObject
        {
            [StringTable.CachedText294()] = new JsonObject
            {
                [StringTable.CachedText295()] = StringTable.CachedText459(),
                [StringTable.CachedText454()] = true,
            }
        };
        SoftNcUtil.SetVec3d(reqAxisSpindle, StringTable.CachedText442(), toolingXyz);
        if (rotaryUpdates.Count > 0)
        {
            // Rotary targets go into both the request and the piece's own coordinate object, which
            // is created if absent, so the piece itself reflects the new rotary positions.
            var target = reqAxisSpindle[StringTable.CachedText442()].AsObject();
            var source = json[StringTable.CachedText442()]?.AsObject();
            if (source is null)
            {
                source = new JsonObject();
                json[StringTable.CachedText442()] = source;
            }

            foreach (var (axis, value) in rotaryUpdates)
            {
                target[axis] = value;
                source[axis] = value;
            }
        }

        // The term comes from the tool-change section, or a fixed fallback string when absent. It
        // is paired with a one-element array holding the request.
        json[StringTable.CachedText453()] = new JsonObject
        {
            [StringTable.CachedText447()] = toolChange[StringTable.CachedText447()]?.GetValue<string>() ?? StringTable.CachedString2215(),
            [StringTable.CachedText552()] = new JsonArray(reqAxisSpindle)
        };

        // TryResolvePreChangePosture maps this stored value forward with the same composed
        // transform, so these two steps must stay inverse to each other.
        var composedTransform = TransformationUtil.GetComposedTransform(json);
        var afterToolingXyz = toolingXyz * composedTransform.GetInverse();
        SoftNcUtil.SetVec3d(json, StringTable.CachedText553(), afterToolingXyz);
    }


    /// <summary>
    /// Returns v unless it is null or NaN, in which case it returns the replacement.
    /// </summary>
    private static double ReplaceIfAttributeValueInvalid(double? v, double to)
        => v is {} isN && !double.IsNaN(isN) ? isN : to;
    
    /// <summary>
    /// 起刀交换前姿态：当前工件坐标与刀轴方向。
    /// 优先读取本 MC 已存的换刀后坐标并套用合成变换；否则回退本 MC 的 MC 坐标；再回退前一个 MC。
    /// 刀轴方向取本 MC 的法向，缺失时取前一个 MC 的法向。
    /// </summary>
    private static bool TryResolvePreChangePosture(
        JsonObject json,
        LazyLinkedListNode<SyntaxPiece> syntaxPieceNode,
        IMachineAxisConfig? axisConfig,
        out vec3d_t currentXyz,
        out vec3d_t cutterDir)
    {
        var currentMc = ProgramXyzUtil.ReadMcXyzabc(json);
        var prevMc = ProgramXyzUtil.FindPreviousMcXyzabc(syntaxPieceNode, axisConfig);

        // A candidate point is accepted only if none of its X, Y or Z is NaN; otherwise the next
        // fallback is tried.
        var afterTooling = SoftNcUtil.GetVec3d(json, StringTable.CachedText553()
            , syntaxPieceNode.Value, null);
        if (afterTooling.HasValue && !IsInvalidPoint(afterTooling.Value))
            currentXyz = afterTooling.Value * TransformationUtil.GetComposedTransform(json);
        else if (currentMc.HasValue && !IsInvalidPoint(currentMc.Value.Point))
            currentXyz = currentMc.Value.Point;
        else if (prevMc.HasValue && !IsInvalidPoint(prevMc.Value.Point))
            currentXyz = prevMc.Value.Point;
        else
        {
            // On failure the caller must not use currentXyz; it is only defaulted.
            currentXyz = default;
            cutterDir = vec3d_t.NaN;
            return false;
        }

        // Each component falls back independently, so the direction may mix current and previous
        // components, or be NaN where both are missing.
        cutterDir = new vec3d_t(
            Fallback(currentMc?.Normal.X, prevMc?.Normal.X),
            Fallback(currentMc?.Normal.Y, prevMc?.Normal.Y),
            Fallback(currentMc?.Normal.Z, prevMc?.Normal.Z));
        return true;
    }

    /// <summary>
    /// Returns the first value that is neither null nor NaN, else NaN.
    /// </summary>
    private static double Fallback(double? preferred, double? fallback)
    {
        if (preferred is { } p && !double.IsNaN(p))
            return p;
        if (fallback is { } f && !double.IsNaN(f))
            return f;
        return double.NaN;
    }

    private static bool IsInvalidPoint(vec3d_t v)
        => double.IsNaN(v.X) || double.IsNaN(v.Y) || double.IsNaN(v.Z);

    /// <summary>前一个已生效换刀的刀具编号（起刀交换之前的工具）</summary>
    private static JsonNode? FindPreviousReqToolChangeProgramId(
        LazyLinkedListNode<SyntaxPiece> syntaxPieceNode)
    {
        // Starts at the previous node so this piece's own section never matches. The walk stops at
        // the nearest earlier piece whose change flag is true and skips unflagged ones.
        var backNode = syntaxPieceNode.Previous;
        if (backNode is null)
            return null;
        foreach (var node in backNode.EnumerateBack())
        {
            var tc = node.Value.JsonObject[StringTable.CachedString793()]?.AsObject();
            if (tc?[StringTable.CachedString794()]?.GetValue<bool>() == true)
                return tc[StringTable.CachedString820()];
        }
        return null;
    }
}
