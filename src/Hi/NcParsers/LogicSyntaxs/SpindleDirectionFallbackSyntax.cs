/*
 * Gives a movement block a clockwise spindle direction when its machine state has a positive
 * spindle speed but no direction, and reports a warning. Build checks the state, then
 * HasUnforcedMotion looks for a machine entry not marked forced, either at the top level or in any
 * PosParts stage.
 */
using System.Collections.Generic;
using System.Text.Json.Nodes;
using System.Xml.Linq;
using Hi.Common.Collections;
using Hi.Common.Messages;
using Hi.Common.XmlUtils;
using DrameLio;
using Hi.NcParsers.Dependencys;
using Hi.NcParsers.Syntaxs;

namespace Hi.NcParsers.LogicSyntaxs;

/// <summary>
/// Progressive spindle-direction fallback: assigns <see cref="Nc.CFor"/> = Cw for a spindle speed
/// with no direction on a movement block.
/// </summary>
public class SpindleDirectionFallbackSyntax : ISituNcSyntax
{
    /// <summary>Id of the assumed clockwise spindle direction.</summary>
    public const string AssumedCwId = "SpindleDirection--AssumedCw";

    public static void Reg(XFactory? factory = null)
    {
        factory ??= XFactory.Default;
        factory.Generators.TryAdd(XName, static (_, _, _, _, _) => new SpindleDirectionFallbackSyntax());
    }

    public static string XName => $"{Nc.XmlNamespace}{nameof(SpindleDirectionFallbackSyntax)}";

    public SpindleDirectionFallbackSyntax()
    {
    }

    public SpindleDirectionFallbackSyntax(XElement src)
    {
    }

    public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
        => new(XName);

    public string Name => XName;

    public void Build(LazyLinkedListNode<SyntaxPiece> syntaxPieceNode, List<INcDependency> ncDependencyList, NcDiagnosticProgress? ncDiagnosticProgress)
    {
        JsonObject json = syntaxPieceNode.Value.JsonObject;
        // An existing direction is left untouched, so the fallback never overwrites one already
        // set.
        if (json[Nc.MachineState]?.AsObject() is not { } state
            || state[Nc.CFor] is not null)
            return;

        // A missing speed counts as 0, and the negated comparison also rejects NaN, so only a real
        // positive speed gets a direction.
        double s = SoftNcUtil.GetMachineStateDouble(state, Nc.Speeds) ?? 0;
        if (!(s > 0) || HasUnforcedMotion(json) == false)
            return;

        state[Nc.CFor] = nameof(SpindleDirection.Cw);
        ncDiagnosticProgress?.ValidationWarningFmt(syntaxPieceNode.Value, CodeEx.MissingRequiredWord,
            $"Spindle speed S=\"{s}\" specified without M3/M4 (direction) - assuming Cw.");
    }

    private static bool HasUnforcedMotion(JsonObject json)
    {
        if (IsUnforcedMachine(json[Nc.Machine]))
            return true;
        if (json[Nc.Parameters]?[Nc.PosParts] is not JsonArray posParts)
            return false;
        foreach (JsonNode? posNode in posParts)
            if (IsUnforcedMachine(posNode?[Nc.Machine]))
                return true;
        return false;
    }

    /// <summary>
    /// A Forced flag that is absent or false counts as unforced, so forced targets such as
    /// reference-return stages do not trigger the fallback.
    /// </summary>
    private static bool IsUnforcedMachine(JsonNode? n)
        => n is JsonObject machine && machine[Nc.Forced]?.GetValue<bool>() != true;
}
