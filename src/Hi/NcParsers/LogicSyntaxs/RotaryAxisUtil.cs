using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Hi.Common.Collections;
using Hi.NcParsers.Dependencys;
using Hi.NcParsers.Syntaxs;

namespace Hi.NcParsers.LogicSyntaxs;

/// <summary>Shared helpers for rotary (ABC) axes and positions in <b>word</b> space (physical axis deg).</summary>
public static class RotaryAxisUtil
{
    /// <summary>Name of the configuration that lists the rotary axes.</summary>
    public const string RotaryAxesTag = nameof(RotaryAxesTag);
    /// <summary>Last committed absolute word-space A/B/C from the nearest previous <see cref="Nc.Mc"/>.</summary>
    public static double? FindPreviousMcAxisDeg(
        LazyLinkedListNode<SyntaxPiece> node,
        string axis)
    {
        var prev = node.Previous;
        if (prev is null)
            return null;
        foreach (var n in prev.EnumerateBack())
        {
            double? v = SoftNcUtil.GetMachineStateDouble(n.Value.JsonObject[Nc.Mc]?.AsObject(), axis);
            if (v.HasValue)
                return v;
        }
        return null;
    }

    /// <summary>
    /// Propagates <see cref="Nc.WordTurns"/> for carryable axes from the preceding payload.
    /// </summary>
    public static void CarryWordTurns(LazyLinkedListNode<SyntaxPiece> node, IMachineAxisConfig? axisConfig, List<INcDependency>? ncDependencyList)
    {
        JsonObject json = node.Value.JsonObject;
        if (json[Nc.WordTurns] != null)
            return;

        if (node.Previous?.Value.JsonObject[Nc.WordTurns] is not JsonObject prevTurns)
            return;

        IStrokeLimitConfig? strokeLimits = ncDependencyList?.OfType<IStrokeLimitConfig>().FirstOrDefault();
        JsonObject? carried = null;
        foreach (var kv in prevTurns)
        {
            if (kv.Value is not JsonValue jv || !jv.TryGetValue<int>(out int t) || t == 0)
                continue;
            if (CarriesWordTurns(kv.Key, axisConfig, strokeLimits) == false)
                continue;
            (carried ??= []).Add(kv.Key, t);
        }

        if (carried != null)
            json[Nc.WordTurns] = carried;
    }

    /// <summary>Whether a rotary axis carries <see cref="Nc.WordTurns"/>: the axis must be a non-modular rotary axis
    /// of the <c>AxisConfig</c> and have no finite stroke limit.</summary>
    public static bool CarriesWordTurns(string axis, IMachineAxisConfig? axisConfig, IStrokeLimitConfig? strokeLimits)
    {
        if (axisConfig is null || axisConfig.IsRotaryAxis(axis) == false || axisConfig.IsModularRotary(axis))
            return false;
        bool finiteLimit = strokeLimits?.GetNegativeLimit(axis) is { } neg && double.IsFinite(neg)
            || strokeLimits?.GetPositiveLimit(axis) is { } pos && double.IsFinite(pos);
        return finiteLimit == false;
    }

    public static int GetWordTurns(JsonObject? json, string axis)
        => json?[Nc.WordTurns]?[axis] is JsonValue jv && jv.TryGetValue<int>(out int t) ? t : 0;

    public static void SetWordTurns(JsonObject json, string axis, int turns)
    {
        if (json[Nc.WordTurns] is not JsonObject wt)
        {
            wt = new JsonObject();
            json[Nc.WordTurns] = wt;
        }
        wt[axis] = turns;
    }

    public static double PlaceWordInTurns(double word_deg, int turns)
        => turns == 0 ? word_deg : word_deg + 360.0 * turns;

    /// <summary>Axes that are rotary per <see cref="IMachineAxisConfig"/>, in config order.</summary>
    public static string[] GetRotaryAxes(IMachineAxisConfig axisConfig)
        => axisConfig.AxisNames.Where(axis => axisConfig.IsRotaryAxis(axis)).ToArray();

    /// <summary>
    /// Reads <paramref name="axisName"/> from a movement child payload, parses it, and removes the original value node.
    /// </summary>
    public static double? ConsumeAxis(JsonObject? parsing, string axisName, ISentenceCarrier sentenceCarrier, NcDiagnosticProgress? diag)
    {
        if (parsing?[axisName] is null)
            return null;
        double? v = SoftNcUtil.GetParsedDouble(parsing, axisName, sentenceCarrier, diag);
        parsing.Remove(axisName);
        return v;
    }
}
