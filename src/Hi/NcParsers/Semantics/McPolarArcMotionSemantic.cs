/*
 * Turns one parsed NC piece whose semantic object carries the arc motion type into timed motion
 * acts for a machine driven through a polar axis pair. Resolve reads the offset start and end
 * positions, arc center, direction and turn count, and resolves a feedrate. It stops early when
 * any of these is missing, and warns when the feedrate is unresolved. When an arc target is
 * stored, Act splits the move into an optional linear lead-in, the spiral arc and an optional
 * linear lead-out, and passes the polar position on from one piece to the next. Otherwise it emits
 * one spiral contour between the offset positions. Arc closure checks only raise validation
 * warnings and never block output.
 */
using System.Xml.Linq;
using System.Text.Json.Nodes;
using DrameLio.Acts;
using Hi.Geom;
using Hi.Common;
using Hi.Common.Collections;
using Hi.Common.XmlUtils;
using Hi.Common.Messages;
using Hi.NcParsers.Dependencys;
using Hi.NcParsers.Syntaxs;
using DrameLio.Args;
using App.Localization;
using App.Motion;

namespace Hi.NcParsers.Semantics;

public class McPolarArcMotionSemantic : INcSemantic, IMakeXmlSource
{
    /// <summary>
    /// Uses the default factory when none is given. TryAdd keeps any generator already registered
    /// under XName, so repeated calls leave the first registration in place.
    /// </summary>
    public static void Reg(XFactory? factory = null) =>
        (factory ?? XFactory.Default).Generators.TryAdd(XName,
            static (xEle, baseDirectory, relFile, progress, _) =>
                new McPolarArcMotionSemantic());

    public static string XName => StringTable.McPolarArcMotionSemanticName();

    public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly) =>
        new(XName);

    public string DisplayName => XName;

    /// <summary>
    /// Yields acts lazily. Each early yield break means the piece contributes nothing, or at most a
    /// feedrate act.
    /// </summary>
    public IEnumerable<IAct> Resolve(
        LazyLinkedListNode<SyntaxPiece> syntaxPieceNode,
        List<INcDependency> dependencyList,
        NcDiagnosticProgress? ncDiagnosticProgress)
    {
        var jsonObj = syntaxPieceNode.Value.JsonObject;
        // A piece without a semantic object, or with a different motion type, is skipped with no
        // diagnostic.
        if (jsonObj[StringTable.CachedText294()]?.AsObject() is not { } jsonObjSemantic)
            yield break;
        if (jsonObjSemantic[StringTable.CachedText295()]?.GetValue<string>() != StringTable.CachedString830())
            yield break;
        if (!MotionStateUtil.TryGetOffsetPositions(syntaxPieceNode, out var ijk0, out var ijk1))
            yield break;
        if (SoftNcUtil.GetMachineStateVec3d(jsonObjSemantic, StringTable.ArcCenterKey()) is { } circleCenterOrg)
        {
        }
        else
            yield break;
        // A missing direction counts as not clockwise, and a missing turn count counts as zero.
        // The normal's second argument is 1 when clockwise and -1 otherwise.
        var clockwise = jsonObjSemantic[StringTable.ArcDirectionKey()]?.GetValue<bool>() ?? false;
        var rotY = jsonObjSemantic[StringTable.TurnCountKey()]?.GetValue<int>() ?? 0;
        vec3d_t normalOrg = new(2, clockwise ? 1 : -1);
        var syntaxPiece = syntaxPieceNode.Value;
        // A non-positive feedrate cannot give a duration, so the unresolved-feedrate warning is
        // raised and nothing is emitted.
        var feedrateInferred = RapidMotionMath.ResolveFeedrateMmds(jsonObj, (ISentenceCarrier)syntaxPiece, ncDiagnosticProgress);
        if (feedrateInferred <= 0)
        {
            RapidMotionMath.WarnIfUnresolved(syntaxPieceNode,
                StringTable.CachedString830(),
                dependencyList,
                ncDiagnosticProgress);
            yield break;
        }
        // When an arc target is stored, Act handles the whole move and the single-contour path
        // below is never reached.
        if (SoftNcUtil.GetMachineStateVec3d(jsonObjSemantic, StringTable.ArcTargetKey()
        ) is { } arcTarget)
        {
            foreach (var act in Act(syntaxPieceNode, jsonObj, jsonObjSemantic, ijk0, ijk1,
                circleCenterOrg, normalOrg, rotY,
                arcTarget,
                feedrateInferred, dependencyList, ncDiagnosticProgress))
                yield return act;
            yield break;
        }
        // Only the two derivative outputs and the end arc length are used. They are checked
        // against the straight distance between the offset positions.
        ActMcXyzSpiralContour.GetDerivative(
            ijk0, ijk1, circleCenterOrg, normalOrg, rotY, out _, out var v0,
            out var v1, out _, out _, out var endArcLen);
        var dist = ijk1 - ijk0;
        ValidateArcDerivativesAt(v0, v1, endArcLen, dist.Length, syntaxPiece, ncDiagnosticProgress);
        // A zero-length arc still yields the feedrate act at a segment start, but no contour.
        if (endArcLen <= 0)
        {
            if (RapidMotionMath.IsStartOfSegment(syntaxPieceNode, feedrateInferred))
                yield return new ActFeedrate(feedrateInferred);
            yield break;
        }
        // The duration is arc length divided by feedrate in seconds. For example, a length of 30
        // at a feedrate of 10 gives 3 s. A non-finite or non-positive result drops the move.
        var arcTime = endArcLen / feedrateInferred;
        if (!double.IsFinite(arcTime) || arcTime <= 0)
            yield break;
        var arcSpan = TimeSpan.FromSeconds(arcTime);
        var arcPolarPos = MotionStateUtil.GetPreviousPositionPair(syntaxPieceNode);
        var normalDeviation = MotionStateUtil.GetNormalAxisDeviation(jsonObj, ijk1);
        // The feedrate act is yielded before the contour it accompanies.
        if (RapidMotionMath.IsStartOfSegment(syntaxPieceNode, feedrateInferred))
        {
            yield return new ActFeedrate(feedrateInferred);
        }
        yield return new ActMcPolarSpiralContour(
            arcPolarPos, ijk0, ijk1, circleCenterOrg, normalOrg,
            rotY, arcSpan, normalDeviation, MotionStateUtil.ParsePolarPair(jsonObj).Mode
        );
    }

    /// <summary>
    /// Hands the derivatives, end arc length and straight displacement to ArcRadialClosure. A
    /// warning is reported only when that call produces a message, and nothing happens when
    /// progress is null.
    /// </summary>
    private static void ValidateArcDerivativesAt(
        double intrinsic0, double intrinsic1, double chord,
        double displacement, SyntaxPiece ctx, NcDiagnosticProgress? progress)
    {
        if (ArcRadialClosure.TryDescribe(
            intrinsic0, intrinsic1, chord, displacement,
            out var message, out var vars))
            progress?.ValidationWarning((ISentenceCarrier)ctx, StringTable.ArcClosureWarningTitle(), message, vars);
    }

    /// <summary>
    /// Yields in a fixed order: feedrate, lead-in, spiral, lead-out. After each emitted piece,
    /// polarPos is advanced so that the next piece starts from the rotary position where the
    /// previous one ended.
    /// </summary>
    private IEnumerable<IAct> Act(
        LazyLinkedListNode<SyntaxPiece> syntaxPieceNode,
        JsonObject jsonObj, JsonObject jsonObjSemantic,
        vec3d_t ijk0, vec3d_t ijk1,
        vec3d_t circleCenterOrg, vec3d_t normalOrg, int rotY,
        vec3d_t arcTarget, double feedrateInferred,
        List<INcDependency> dependencyList, NcDiagnosticProgress? ncDiagnosticProgress)
    {
        // The lead-in start falls back to ijk0. The spiral start then falls back to the lead-in
        // start, and the spiral end to the arc target, so absent states collapse the move into
        // fewer pieces.
        var leadInStart = SoftNcUtil.GetMachineStateVec3d(jsonObjSemantic, StringTable.ArcLeadInStartKey()) ?? ijk0;
        var spiralStartState = SoftNcUtil.GetMachineStateVec3d(jsonObjSemantic, StringTable.SpiralStartKey());
        var spiralEndState = SoftNcUtil.GetMachineStateVec3d(jsonObjSemantic, StringTable.SpiralEndKey());
        var normalDeviation = MotionStateUtil.GetNormalAxisDeviation(jsonObj, ijk1);
        var polarPos = MotionStateUtil.GetPreviousPositionPair(syntaxPieceNode);
        var axis = MotionStateUtil.ParsePolarPair(jsonObj);
        var center = MotionStateUtil.ReadVec3dState(jsonObj) ?? vec3d_t.Zero;
        var rapidFeedrate_rad = MotionStateUtil.GetRapidFeedrateRad(dependencyList, axis.RotaryAxis);
        if (RapidMotionMath.IsStartOfSegment(syntaxPieceNode, feedrateInferred))
            yield return new ActFeedrate(feedrateInferred);
        var spiralStart = spiralStartState ?? leadInStart;
        var spiralEnd = spiralEndState ?? arcTarget;
        // A lead-in is emitted only when a spiral start is stored and CreateLinearContour accepts
        // the segment.
        if (spiralStartState is { } leadInEnd
            && CreateLinearContour(polarPos, leadInStart, leadInEnd, feedrateInferred,
                normalDeviation, center, rapidFeedrate_rad, axis) is { } leadIn)
        {
            yield return leadIn;
            polarPos = ComposeEndPolarPos(polarPos, leadInStart, leadInEnd, axis);
        }
        // The derivatives are recomputed for the spiral's own endpoints, not for the offset
        // positions.
        ActMcXyzSpiralContour.GetDerivative(
            spiralStart, spiralEnd, circleCenterOrg, normalOrg, rotY, out _, out var v0,
            out var v1, out _, out _, out var endArcLen);
        ValidateArcDerivativesAt(v0, v1, endArcLen, (spiralEnd - spiralStart).Length,
            syntaxPieceNode.Value, ncDiagnosticProgress);
        // If the arc length or time is invalid, the spiral is skipped, but the lead-out still
        // starts from the unchanged polarPos.
        if (endArcLen > 0)
        {
            var arcTime = endArcLen / feedrateInferred;
            if (double.IsFinite(arcTime) && arcTime > 0)
            {
                yield return new ActMcPolarSpiralContour(
                    polarPos, spiralStart, spiralEnd, circleCenterOrg, normalOrg,
                    rotY, TimeSpan.FromSeconds(arcTime), normalDeviation, axis.Mode);
                polarPos = ComposeEndPolarPos(polarPos, spiralStart, spiralEnd, axis);
            }
        }
        if (spiralEndState is { } leadOutStart
            && CreateLinearContour(polarPos, leadOutStart, arcTarget, feedrateInferred,
                normalDeviation, center, rapidFeedrate_rad, axis) is { } leadOut)
        {
            yield return leadOut;
        }
    }

    /// <summary>
    /// Returns null for a segment no longer than 1e-9 or with a non-positive duration, and callers
    /// then skip it. The duration is computed from both endpoints taken relative to arcCenter,
    /// together with the feedrate and the rotary rapid rate.
    /// </summary>
    private static ActMcPolarLinearContour? CreateLinearContour(
        dvec3d_t ijk0, vec3d_t ijk0Point, vec3d_t ijk1Point,
        double feedrateInferred, double normalDeviation,
        vec3d_t arcCenter, double rapidFeedrate_rad, PolarPairDef axis)
    {
        if ((ijk1Point - ijk0Point).Length <= 1e-9) return null;
        var time = MotionStateUtil.CalculateRapidMoveDuration(
            ijk0Point - arcCenter, ijk1Point - arcCenter, feedrateInferred,
            rapidFeedrate_rad);
        if (time <= TimeSpan.Zero) return null;
        return new ActMcPolarLinearContour(ijk0,
            new(ijk0Point, ijk1Point), time, normalDeviation,
            axis.Mode);
    }

    /// <summary>
    /// Keeps the point part of polarPos and replaces the rotary part. The new value is composed
    /// from the Y component of the start-to-end result, which is computed with the current rotary
    /// angle.
    /// </summary>
    private static dvec3d_t ComposeEndPolarPos(dvec3d_t polarPos, vec3d_t start, vec3d_t end, PolarPairDef axis)
    {
        var xcz = DrameLio.MechNcUtil.GetOrdinaryProgramXcz_rad(
            end, axis.GetRotary_rad(polarPos.Normal), start).Y;
        return new(new(polarPos.Point), axis.ComposeAbc(xcz, polarPos.Normal));
    }
}
