/*
 * Turns the approach and departure entries that a Heidenhain parse step leaves in a piece's nested
 * syntax object into explicit motion paths. Build sends each piece to Build_Appr or Build_Dept.
 * These read the plane, the compensation state, the neighbouring contour direction and the words
 * of the entry. They then compute line and arc nodes in the program frame, which CreateLineNode
 * and CreateArcNode map to machine coordinates. AddApprDeptMachinePath1Node writes the result back
 * into the piece as a motion path with its motion mode and final machine position. The consumed
 * entry is then removed and empty containers pruned, so running Build again on the same piece
 * finds nothing to do.
 */
#nullable enable

using App.Localization;
using App.Motion;
using Hi.Common.Collections;
using Hi.Common.Messages;
using Hi.Common.XmlUtils;
using Hi.Geom;
using Hi.NcParsers.Dependencys;
using Hi.NcParsers.LogicSyntaxs;
using Hi.NcParsers.LogicSyntaxs.Heidenhain;
using Hi.NcParsers.ParsingSyntaxs.Heidenhain;
using Hi.NcParsers.Syntaxs;
using DrameLio.Xyzabc;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Xml.Linq;

namespace Hi.NcParsers.PostLogicSyntaxs.Heidenhain;

/// <summary>
/// Holds no per-instance state; every helper is static and all working data lives in the piece
/// JSON, so one instance can be reused for any number of pieces.
/// </summary>
public class HeidenhainApproachDepartureSyntax : ISituNcSyntax
{
    /// <summary>
    /// Tolerance in length units, used to treat near-coincident points, near-zero radii and points
    /// already on a circle as exact cases.
    /// </summary>
    internal const double LengthEpsilon = 1.0e-7;
    /// <summary>
    /// Tolerance compared against angles in degrees, both for rejecting non-positive sweeps and for
    /// snapping whole-turn counts.
    /// </summary>
    private const double AngleEpsilon = 1.0e-9;
    /// <summary>
    /// Rapid rate in mm/min used when no rapid feedrate configuration is available or an axis
    /// reports a non-positive rate.
    /// </summary>
    private const double DefaultRapidRate_mmdmin = 20000;

    /// <summary>
    /// Registers a generator under XName in the given factory, or in XFactory.Default when none is
    /// passed; TryAdd leaves an already registered generator in place.
    /// </summary>
    public static void Reg( XFactory? factory = null )
    {
        factory ??= XFactory.Default;
        factory.Generators.TryAdd( XName, static ( e, _, _, _, _ ) => new HeidenhainApproachDepartureSyntax() );
    }

    public static string XName => StringTable.SyntaxName();

    public HeidenhainApproachDepartureSyntax()
    {
    }

    /// <summary>
    /// The XML source carries no settings, so the element is accepted and ignored.
    /// </summary>
    public HeidenhainApproachDepartureSyntax( XElement src )
    {
    }

    /// <summary>
    /// Writes only an empty element named XName, which is all the XElement constructor needs to
    /// recreate an equivalent instance.
    /// </summary>
    public XElement MakeXmlSource( string baseDirectory, string relFile, bool exhibitionOnly )
    {
        return new XElement( XName );
    }

    public string Name => XName;

    /// <summary>
    /// Approach wins when a piece holds both entries: Build_Appr returns early, so the departure
    /// entry stays for a later pass to handle.
    /// </summary>
    public void Build( LazyLinkedListNode<SyntaxPiece> syntaxPieceNode,
        List<INcDependency>? ncDependencyList, NcDiagnosticProgress? ncDiagnosticProgress )
    {
        var pieceJson = syntaxPieceNode.Value.JsonObject;

        // Pieces without a nested syntax object carry neither entry and are left untouched.
        if ( SoftNcUtil.GetNestedObject( pieceJson ) is not { } opSyntax )
            return;

        if ( opSyntax[ StringTable.ApproachKey() ] is JsonObject apprSyntax )
        {
            Build_Appr( syntaxPieceNode, pieceJson, opSyntax, apprSyntax,
                ncDependencyList, ncDiagnosticProgress );
            return;
        }
        if ( opSyntax[ StringTable.DepartureKey() ] is JsonObject deptSyntax )
        {
            Build_Dept( syntaxPieceNode, pieceJson, opSyntax, deptSyntax,
                ncDependencyList, ncDiagnosticProgress );
        }
    }

    private void Build_Appr( LazyLinkedListNode<SyntaxPiece> node,
        JsonObject pieceJson, JsonObject opSyntax, JsonObject apprSyntax,
        List<INcDependency>? ncDependencyList, NcDiagnosticProgress? ncDiagnosticProgress )
    {
        var piece = node.Value;
        // Falls back to StringTable.CachedText17() when the entry has no type word; the label
        // built from it prefixes every diagnostic for this block.
        var approachType = apprSyntax[ StringTable.CachedText295() ]?.GetValue<string>() ?? StringTable.CachedText17();
        var syntaxPosStr = StringTable.ApproachLabelPrefix() + approachType;

        int planeNormalDir = PlaneSelectSyntax.GetPlaneNormalDir( pieceJson );
        // hv serves as the rotation axis in RotateAround, SweepAngle and TryFindTangentPoint, so
        // it is the axis of the selected plane.
        var hv = new vec3d_t( planeNormalDir, 1, 0, 0 );
        var mMachine = TransformationUtil.GetComposedTransform( pieceJson );

        // A piece that already has a motion path is not rebuilt; its words are still validated and
        // the entry is consumed, so only the warnings remain.
        if ( pieceJson[ StringTable.MotionPathKey() ] is not null )
        {
            ncDiagnosticProgress?.ValidationWarningFmt( piece, StringTable.ApproachAlreadyBuiltKey(),
                FormattableStringFactory.Create( StringTable.ApproachAlreadyBuiltFormat(), syntaxPosStr ), null );
            ValidateSyntaxWords( apprSyntax, approachType, false, syntaxPosStr, piece, ncDiagnosticProgress );
            opSyntax.Remove( StringTable.ApproachKey() );
            SoftNcUtil.PruneEmptyEntries( pieceJson );
            return;
        }

        ValidateSyntaxWords( apprSyntax, approachType, false, syntaxPosStr, piece, ncDiagnosticProgress );

        // ResolveRapid also strips the rapid, auto-feed and mode flags from opSyntax, so it must
        // run before the entry is pruned.
        bool rapid = ResolveRapid( pieceJson, opSyntax, isAppr: true );
        double feedrate = RapidMotionMath.ResolveFeedrateMmds( pieceJson, piece, ncDiagnosticProgress );
        // ResolveMCStart consumes any M-function entry and, when it yields a retract point, also
        // returns the transform and feedrate that the first path node must use.
        var machineStart = ResolveMCStart( pieceJson, opSyntax, node,
            ncDependencyList, piece, ncDiagnosticProgress, out var start_fa, out var mPathMachine );

        vec3d_t end;
        if ( SoftNcUtil.GetMachineStateVec3d( pieceJson, StringTable.ProgramPositionKey() ) is { } target )
        {
            end = target;
        }
        else
        {
            // Without a programmed target only the optional retract move can be emitted, and the
            // rotary axes are first put back to their previous values so the piece makes no
            // unintended rotation.
            ncDiagnosticProgress?.ValidationWarningFmt( piece, StringTable.ApproachTargetMissingKey(),
                FormattableStringFactory.Create( StringTable.ApproachTargetMissingFormat(), syntaxPosStr ), null );

            SyncPathModeToMachineGeometry( node, pieceJson, ncDependencyList );

            if ( machineStart is { } ms )
            {
                AddApprDeptMachinePath1Node( node, pieceJson, syntaxPosStr,
                    new JsonArray( CreateLineNode( ms, mPathMachine, start_fa ) ),
                    ms, mPathMachine, rapid, 0, ms, 1 );
            }
            opSyntax.Remove( StringTable.ApproachKey() );
            SoftNcUtil.PruneEmptyEntries( pieceJson );
            return;
        }

        // When a retract start exists and the block names no coordinate on the plane-normal axis,
        // the target keeps the start's height. Both program and machine positions are rewritten so
        // later pieces see the corrected end point.
        if ( machineStart is { } start && !HasAxisWord( apprSyntax, AxisName( planeNormalDir ) ) )
        {
            end[ planeNormalDir ] = start.At( planeNormalDir );
            SoftNcUtil.SetVec3d( pieceJson, StringTable.ProgramPositionKey(), end );
            SoftNcUtil.SetVec3d( pieceJson, StringTable.MachinePositionKey(), end * mMachine );
        }

        // previous is where the tool is before the approach moves: the retract point when there is
        // one, otherwise the last programmed XYZ.
        vec3d_t previous = machineStart ?? ProgramXyzUtil.GetLastProgramXyz( node );
        var (compensationSide, compensationRadius) = ResolveCompensation( node, opSyntax, ncDependencyList );
        // A compensation side that is already active before the block only raises a warning; the
        // geometry below still uses the side resolved for this block.
        string previousSide = GetPreviousCompensationSide( node );
        if ( previousSide != StringTable.NoCompensation() )
        {
            ncDiagnosticProgress?.ValidationWarningFmt( piece, StringTable.ApproachCompensationActiveKey(),
                FormattableStringFactory.Create( StringTable.ApproachCompensationActiveFormat(), syntaxPosStr ), null );
        }
        bool compensated = compensationSide != StringTable.NoCompensation();
        // Left compensation gives +1 and every other side, including none, gives -1. For example,
        // with tangent +X in the XY plane, the side offset points one way for left and the
        // opposite way for right.
        double sideSign = compensationSide == StringTable.LeftCompensation() ? 1 : -1;

        // The contour direction at the target comes from following pieces; the predicate marks
        // pieces that carry their own approach or departure entry.
        vec3d_t? direction = PlaneNormalUtil.TryFindNextNormal( node, end, planeNormalDir, json =>
        {
            var nested = SoftNcUtil.GetNestedObject( json );
            return nested != null
                && ( nested[ StringTable.DepartureKey() ] != null || nested[ StringTable.ApproachKey() ] != null );
        } );
        // Rapid approaches get feedrate 0, which CreateLineNode writes as no feedrate at all.
        double apprFeedrate = ResolveFeedrate( rapid, feedrate, syntaxPosStr, piece, ncDiagnosticProgress );

        var machinePathNodes = new JsonArray();
        if ( machineStart is { } rapidStart )
            machinePathNodes.Add( CreateLineNode( rapidStart, mPathMachine, start_fa ) );

        vec3d_t pathEnd;
        if ( direction is { } tangent )
        {
            // The contour start is offset from the programmed target by the compensation radius
            // along the side normal. For example, end (10,0), tangent +X, left side, radius 2
            // gives contourStart = end + 2 × offsetNormal.
            vec3d_t sideNormal = PlaneNormalUtil.CrossWithAxis( tangent, planeNormalDir );
            vec3d_t offsetNormal = sideNormal * sideSign;
            vec3d_t contourStart = end + offsetNormal * compensationRadius;
            pathEnd = contourStart;

            bool isLineCircle = approachType == StringTable.LineCircleType();
            vec3d_t? approachPoint = null;
            bool ccw = false;
            vec3d_t center = contourStart;
            int turns = 0;
            double sweepDeg = 0;
            bool hasArc = false;

            // The straight approach places its start point length units behind the contour start,
            // against the tangent, so the last move enters the contour tangentially.
            if ( approachType == StringTable.CachedString752() )
            {
                if ( ReadLength( apprSyntax, syntaxPosStr, piece, ncDiagnosticProgress, false, false ) is { } length )
                    approachPoint = contourStart - tangent * length;
            }
            else if ( approachType == StringTable.NormalLineType() )
            {
                RequireApproachCompensation( compensated, syntaxPosStr, piece, ncDiagnosticProgress );
                if ( ReadLength( apprSyntax, syntaxPosStr, piece, ncDiagnosticProgress, true, false ) is { } length )
                    approachPoint = contourStart + offsetNormal * length;
            }
            else if ( approachType == StringTable.TangentCircleType() )
            {
                RequireApproachCompensation( compensated, syntaxPosStr, piece, ncDiagnosticProgress );
                if ( TryReadRadiusAndAngle( apprSyntax, syntaxPosStr, piece, ncDiagnosticProgress, false,
                        out double radius, out double angle ) )
                {
                    // The arc turns counter-clockwise when the sign of the radius matches the
                    // compensation side. Left with positive radius gives CCW; right with positive
                    // radius gives CW; a negative radius flips either case.
                    ccw = sideSign > 0 == radius > 0;
                    double absRadius = Math.Abs( radius );
                    center = contourStart + sideNormal * ( ccw ? absRadius : -absRadius );
                    // Whole turns and the remainder are separated. For example, 450° gives turns 1
                    // and remainder 90. The start point is found by rotating the contour start
                    // backwards by the remainder, so 90° CCW rotates by -90°; an exact 360° makes
                    // the start equal the contour start.
                    turns = CountFullTurns( angle );
                    double remainder = angle - 360 * turns;
                    sweepDeg = angle;
                    approachPoint = remainder < AngleEpsilon
                        ? contourStart
                        : center + RotateAround( contourStart - center, hv, MathUtil.ToRad( ccw ? -remainder : remainder ) );
                    hasArc = true;
                }
            }
            else if ( approachType == StringTable.LineCircleType() )
            {
                RequireApproachCompensation( compensated, syntaxPosStr, piece, ncDiagnosticProgress );
                if ( ReadRadius( apprSyntax, syntaxPosStr, piece, ncDiagnosticProgress ) is { } radius )
                {
                    // For this type the arc direction follows the compensation side alone, and the
                    // circle centre lies radius units out along the side normal.
                    ccw = sideSign > 0;
                    center = contourStart + offsetNormal * radius;
                    // The tangent point is where a line from previous meets the circle while
                    // already moving in the arc's direction.
                    if ( TryFindTangentPoint( center, radius, hv, planeNormalDir, ccw, previous, true, out var tangentPoint ) )
                    {
                        // If previous is already tangent at the contour start itself, no arc is
                        // emitted and the code falls through to a single straight move.
                        if ( PlaneNormalUtil.ZeroComponent( tangentPoint - contourStart, planeNormalDir ).Length >= LengthEpsilon )
                        {
                            approachPoint = tangentPoint;
                            sweepDeg = MathUtil.ToDeg( SweepAngle( center, tangentPoint, contourStart, ccw, hv ) );
                            hasArc = true;
                        }
                    }
                    else
                    {
                        WarnNoTangentPoint( ncDiagnosticProgress, piece, syntaxPosStr, StringTable.ApproachTangentSubject(), radius );
                    }
                }
            }

            if ( approachPoint is { } point )
            {
                // For the line-circle type the approach start sits at the contour height; for the
                // other types it stays at the preceding height, so any depth change happens on the
                // final line or arc.
                point[ planeNormalDir ] = isLineCircle ? contourStart.At( planeNormalDir ) : previous.At( planeNormalDir );
                double pointFeedrate = isLineCircle
                    ? apprFeedrate
                    : ResolvePrecedingFeedrate( node, syntaxPosStr, piece, ncDiagnosticProgress );
                machinePathNodes.Add( CreateLineNode( point, mMachine, pointFeedrate ) );
                if ( hasArc )
                {
                    // The centre is lifted to the arc start height, and depth is the plane-normal
                    // distance to the contour start; a non-zero depth makes the arc helical and
                    // affects the rapid limit in ResolveArcFeedrate.
                    center[ planeNormalDir ] = point.At( planeNormalDir );
                    double arcRadius = PlaneNormalUtil.ZeroComponent( contourStart - center, planeNormalDir ).Length;
                    double depth = Math.Abs( contourStart.At( planeNormalDir ) - point.At( planeNormalDir ) );
                    machinePathNodes.Add( CreateArcNode( point, contourStart, center, ccw, turns, mMachine,
                        ResolveArcFeedrate( rapid, apprFeedrate, ncDependencyList, planeNormalDir, arcRadius, sweepDeg, depth ) ) );
                }
                else
                {
                    machinePathNodes.Add( CreateLineNode( contourStart, mMachine, apprFeedrate ) );
                }
            }
            else
            {
                machinePathNodes.Add( CreateLineNode( contourStart, mMachine, apprFeedrate ) );
            }
        }
        else
        {
            // Without a contour direction no offset can be computed, so a single move goes
            // straight to the uncompensated target.
            ncDiagnosticProgress?.ValidationWarningFmt( piece, StringTable.ApproachDirectionMissingKey(),
                FormattableStringFactory.Create( StringTable.ApproachDirectionMissingFormat(), syntaxPosStr ), null );
            pathEnd = end;
            machinePathNodes.Add( CreateLineNode( end, mMachine, apprFeedrate ) );
        }

        // With a retract node at index 0, node 1 is the first approach move, which is where any
        // rotary axis change is attached.
        AddApprDeptMachinePath1Node( node, pieceJson, syntaxPosStr,
            machinePathNodes, pathEnd, mMachine, rapid,
            machineStart.HasValue ? 1 : 0,
            previous, machineStart.HasValue ? 1 : 0 );

        opSyntax.Remove( StringTable.ApproachKey() );
        SoftNcUtil.PruneEmptyEntries( pieceJson );
    }

    private void Build_Dept( LazyLinkedListNode<SyntaxPiece> node,
        JsonObject pieceJson, JsonObject opSyntax, JsonObject deptSyntax,
        List<INcDependency>? ncDependencyList, NcDiagnosticProgress? ncDiagnosticProgress )
    {
        var piece = node.Value;
        // Departure type and label are derived the same way as for the approach, with the
        // departure label prefix.
        var depType = deptSyntax[ StringTable.CachedText295() ]?.GetValue<string>() ?? StringTable.CachedText17();
        var syntaxPosStr = StringTable.DepartureLabelPrefix() + depType;

        int planeNormalDir = PlaneSelectSyntax.GetPlaneNormalDir( pieceJson );
        var hv = new vec3d_t( planeNormalDir, 1, 0, 0 );
        var mMachine = TransformationUtil.GetComposedTransform( pieceJson );

        if ( pieceJson[ StringTable.MotionPathKey() ] is not null )
        {
            ncDiagnosticProgress?.ValidationWarningFmt( piece, StringTable.DepartureAlreadyBuiltKey(),
                FormattableStringFactory.Create( StringTable.DepartureAlreadyBuiltFormat(), syntaxPosStr ), null );
            // The rapid and auto-feed flags are stripped here because ResolveRapid, which normally
            // removes them, is skipped on this early-return path.
            SoftNcUtil.RemoveFlagFromArray( opSyntax, StringTable.RapidWord() );
            SoftNcUtil.RemoveFlagFromArray( opSyntax, StringTable.AutoFeedWord() );
            ValidateSyntaxWords( deptSyntax, depType, true, syntaxPosStr, piece, ncDiagnosticProgress );
            opSyntax.Remove( StringTable.DepartureKey() );
            SoftNcUtil.PruneEmptyEntries( pieceJson );
            return;
        }

        ValidateSyntaxWords( deptSyntax, depType, true, syntaxPosStr, piece, ncDiagnosticProgress );

        bool rapid = ResolveRapid( pieceJson, opSyntax, isAppr: false );
        double feedrate = RapidMotionMath.ResolveFeedrateMmds( pieceJson, piece, ncDiagnosticProgress );

        // Departure geometry starts from the last programmed point, or from the retract point when
        // an M-function entry produced one.
        var lastProgram = ProgramXyzUtil.GetLastProgramXyz( node );
        var machinePathNodes = new JsonArray();

        var machineStart = ResolveMCStart( pieceJson, opSyntax, node,
            ncDependencyList, piece, ncDiagnosticProgress, out var start_fa, out var mPathMachine );
        if ( machineStart is { } start )
        {
            machinePathNodes.Add( CreateLineNode( start, mPathMachine, start_fa ) );
            lastProgram = start;
        }

        // Departure takes the compensation side from the preceding piece, not from words in this
        // block.
        string compensationSide = GetPreviousCompensationSide( node );
        bool compensated = compensationSide != StringTable.NoCompensation();
        double sideSign = compensationSide == StringTable.LeftCompensation() ? 1 : -1;

        // The feedrate is resolved lazily and cached, so a missing-feedrate warning is emitted at
        // most once and only when some node actually needs a feedrate.
        double? cachedFeedrate = null;
        double GetFeedrate()
        {
            cachedFeedrate ??= ResolveFeedrate( rapid, feedrate, syntaxPosStr, piece, ncDiagnosticProgress );
            return cachedFeedrate.Value;
        }

        vec3d_t? endPoint = null;
        // The direction is the contour tangent at the end of the preceding motion; all departure
        // offsets are measured from lastProgram along it or its side normal.
        if ( PlaneNormalUtil.TryFindPreviousNormal( node, planeNormalDir ) is { } tangent )
        {
            vec3d_t sideNormal = PlaneNormalUtil.CrossWithAxis( tangent, planeNormalDir );
            vec3d_t offsetNormal = sideNormal * sideSign;

            if ( depType == StringTable.CachedString752() )
            {
                if ( ReadLength( deptSyntax, syntaxPosStr, piece, ncDiagnosticProgress, false, true ) is { } length )
                {
                    endPoint = lastProgram + tangent * length;
                    machinePathNodes.Add( CreateLineNode( endPoint.Value, mMachine, GetFeedrate() ) );
                }
            }
            else if ( depType == StringTable.NormalLineType() )
            {
                RequireDepartureCompensation( compensated, syntaxPosStr, piece, ncDiagnosticProgress );
                if ( ReadLength( deptSyntax, syntaxPosStr, piece, ncDiagnosticProgress, true, true ) is { } length )
                {
                    endPoint = lastProgram + offsetNormal * length;
                    machinePathNodes.Add( CreateLineNode( endPoint.Value, mMachine, GetFeedrate() ) );
                }
            }
            else if ( depType == StringTable.TangentCircleType() )
            {
                RequireDepartureCompensation( compensated, syntaxPosStr, piece, ncDiagnosticProgress );
                if ( TryReadRadiusAndAngle( deptSyntax, syntaxPosStr, piece, ncDiagnosticProgress, true,
                        out double radius, out double angle ) )
                {
                    bool ccw = sideSign > 0 == radius > 0;
                    double absRadius = Math.Abs( radius );
                    // Unlike the approach, the arc starts at lastProgram and rotates forward by
                    // the remainder; for example, CCW with 90° rotates by +90°. The full signed
                    // angle and absolute radius feed the rapid limit with depth 0.
                    vec3d_t center = lastProgram + sideNormal * ( ccw ? absRadius : -absRadius );
                    int turns = CountFullTurns( angle );
                    double remainder = angle - 360 * turns;
                    vec3d_t arcEnd = remainder < AngleEpsilon
                        ? lastProgram
                        : center + RotateAround( lastProgram - center, hv, MathUtil.ToRad( ccw ? remainder : -remainder ) );
                    endPoint = arcEnd;
                    machinePathNodes.Add( CreateArcNode( lastProgram, arcEnd, center, ccw, turns, mMachine,
                        ResolveArcFeedrate( rapid, GetFeedrate(), ncDependencyList, planeNormalDir, absRadius, angle, 0 ) ) );
                }
            }
            else if ( depType == StringTable.LineCircleType() )
            {
                // Missing axis words take their value from lastProgram on the plane-normal axis
                // and from the preceding-normal lookup, or lastProgram, on the in-plane axes.
                vec3d_t fallback = PlaneNormalUtil.TryFindPrecedingNormal( node ) ?? lastProgram;
                vec3d_t targetPoint = new vec3d_t( 0, 0, 0 );
                for ( int axis = 0; axis < 3; axis++ )
                {
                    double? value = SoftNcUtil.GetParsedDouble( deptSyntax, AxisName( axis ), piece, ncDiagnosticProgress );
                    targetPoint[ axis ] = value ?? ( axis == planeNormalDir ? lastProgram.At( axis ) : fallback.At( axis ) );
                }
                endPoint = targetPoint;

                bool added = false;
                // The radius is optional for this type: without it the departure is a single line
                // to the target, and compensation is only required when a radius is given.
                if ( ReadRadius( deptSyntax, syntaxPosStr, piece, ncDiagnosticProgress ) is { } radius )
                {
                    RequireDepartureCompensation( compensated, syntaxPosStr, piece, ncDiagnosticProgress );
                    bool ccw = sideSign > 0;
                    vec3d_t center = lastProgram + offsetNormal * radius;
                    // With startsAtPoint false the candidate is chosen so that the move along the
                    // arc continues straight into the target point.
                    if ( TryFindTangentPoint( center, radius, hv, planeNormalDir, ccw, targetPoint, false, out var tangentPoint ) )
                    {
                        tangentPoint[ planeNormalDir ] = lastProgram.At( planeNormalDir );
                        // A tangent point that coincides with lastProgram needs no arc, so only
                        // the line to the target is added.
                        if ( PlaneNormalUtil.ZeroComponent( tangentPoint - lastProgram, planeNormalDir ).Length >= LengthEpsilon )
                        {
                            machinePathNodes.Add( CreateArcNode( lastProgram, tangentPoint, center, ccw, 0, mMachine,
                                ResolveArcFeedrate( rapid, GetFeedrate(), ncDependencyList, planeNormalDir, radius,
                                    MathUtil.ToDeg( SweepAngle( center, lastProgram, tangentPoint, ccw, hv ) ), 0 ) ) );
                        }
                        machinePathNodes.Add( CreateLineNode( targetPoint, mMachine, GetFeedrate() ) );
                        added = true;
                    }
                    else
                    {
                        WarnNoTangentPoint( ncDiagnosticProgress, piece, syntaxPosStr, StringTable.DepartureTangentSubject(), radius );
                    }
                }
                if ( !added )
                    machinePathNodes.Add( CreateLineNode( targetPoint, mMachine, GetFeedrate() ) );
            }
        }
        else
        {
            ncDiagnosticProgress?.ValidationWarningFmt( piece, StringTable.DepartureDirectionMissingKey(),
                FormattableStringFactory.Create( StringTable.DepartureDirectionMissingFormat(), syntaxPosStr ), null );
        }

        // axisNodeIndex is the last node, so any rotary change is written onto the final departure
        // move.
        if ( endPoint is { } finalPoint )
        {
            AddApprDeptMachinePath1Node( node, pieceJson, syntaxPosStr,
                machinePathNodes, finalPoint, mMachine, rapid,
                machinePathNodes.Count - 1,
                lastProgram, machineStart.HasValue ? 1 : 0 );
            // The departure end becomes the piece's program position so later pieces continue from
            // it.
            SoftNcUtil.SetVec3d( pieceJson, StringTable.ProgramPositionKey(), finalPoint );
        }
        else
        {
            // With no computable end point the piece keeps its previous rotary values, and only
            // the retract move, if any, becomes the path.
            SyncPathModeToMachineGeometry( node, pieceJson, ncDependencyList );
            if ( machineStart is { } ms )
            {
                AddApprDeptMachinePath1Node( node, pieceJson, syntaxPosStr,
                    machinePathNodes, ms, mPathMachine, rapid, 0, ms, 1 );
            }
        }

        opSyntax.Remove( StringTable.DepartureKey() );
        SoftNcUtil.PruneEmptyEntries( pieceJson );
    }

    // ---------------------------------------------------------------------
    // Internals
    // ---------------------------------------------------------------------

    private static double? ReadLength( JsonObject syntax, string label, ISentenceCarrier carrier,
        NcDiagnosticProgress? progress, bool isNormalLine, bool isDeparture )
    {
        // An absent length word warns and yields null, which makes the caller skip the move.
        if ( syntax[ StringTable.LengthKey() ] == null )
        {
            WarnMissingParameter( progress, carrier, label, StringTable.LengthKey(), isDeparture );
            return null;
        }
        double? length = SoftNcUtil.GetParsedDouble( syntax, StringTable.LengthKey(), carrier, progress );
        // Zero or negative lengths are warned about but still returned, so the caller builds the
        // point with that value. The warning key depends on whether the type is the normal-line
        // one.
        if ( length is { } value && value <= 0 )
        {
            if ( isNormalLine )
                WarnOutOfRange( progress, carrier, label, StringTable.LengthKey(), value );
            else
                progress?.ValidationWarningFmt( carrier, StringTable.NonPositiveLengthKey(),
                    FormattableStringFactory.Create( StringTable.NonPositiveLengthFormat(), label, value ), null );
        }
        return length;
    }

    private static bool TryReadRadiusAndAngle( JsonObject syntax, string label, ISentenceCarrier carrier,
        NcDiagnosticProgress? progress, bool isDeparture, out double radius, out double angle )
    {
        radius = 0;
        angle = 0;
        bool complete = true;
        // Both keys are checked before returning, so a block missing radius and angle gets two
        // warnings, not one.
        foreach ( string key in new[] { StringTable.CachedText333(), StringTable.ArcAngleKey() } )
        {
            if ( syntax[ key ] == null )
            {
                WarnMissingParameter( progress, carrier, label, key, isDeparture );
                complete = false;
            }
        }
        if ( !complete )
            return false;

        double? parsedRadius = SoftNcUtil.GetParsedDouble( syntax, StringTable.CachedText333(), carrier, progress );
        double? parsedAngle = SoftNcUtil.GetParsedDouble( syntax, StringTable.ArcAngleKey(), carrier, progress );
        if ( parsedRadius is null || parsedAngle is null )
            return false;

        radius = parsedRadius.Value;
        angle = parsedAngle.Value;
        // A near-zero radius would put the centre on the contour start, so the arc is dropped.
        if ( Math.Abs( radius ) < LengthEpsilon )
        {
            WarnValueTooSmall( progress, carrier, label, StringTable.CachedText333(), radius, isDeparture );
            return false;
        }
        // Angles below AngleEpsilon, including all negative angles, are rejected.
        if ( angle < AngleEpsilon )
        {
            WarnValueTooSmall( progress, carrier, label, StringTable.ArcAngleKey(), angle, isDeparture );
            return false;
        }
        // Angles above 360° only warn; CountFullTurns later splits them into full turns plus a
        // remainder.
        if ( angle > 360 )
            WarnOutOfRange( progress, carrier, label, StringTable.ArcAngleKey(), angle );
        return true;
    }

    private static double? ReadRadius( JsonObject syntax, string label, ISentenceCarrier carrier,
        NcDiagnosticProgress? progress )
    {
        if ( syntax[ StringTable.CachedText333() ] == null )
        {
            // Missing-radius warnings always use the approach wording here, since isDeparture is
            // passed as false.
            WarnMissingParameter( progress, carrier, label, StringTable.CachedText333(), false );
            return null;
        }
        if ( SoftNcUtil.GetParsedDouble( syntax, StringTable.CachedText333(), carrier, progress ) is not { } radius )
            return null;
        if ( Math.Abs( radius ) < LengthEpsilon )
        {
            WarnValueTooSmall( progress, carrier, label, StringTable.CachedText333(), radius, false );
            return null;
        }
        // A negative radius is warned about and its magnitude used; the direction of these arcs
        // comes from the compensation side, not from the sign.
        if ( radius < 0 )
        {
            progress?.ValidationWarningFmt( carrier, StringTable.NegativeRadiusKey(),
                FormattableStringFactory.Create( StringTable.NegativeRadiusFormat(), label, radius, Math.Abs( radius ) ), null );
        }
        return Math.Abs( radius );
    }

    private static void ValidateSyntaxWords( JsonObject syntax, string syntaxType, bool isDeparture,
        string label, ISentenceCarrier carrier, NcDiagnosticProgress? progress )
    {
        // Each type has its own permitted word list. A departure of the line-circle type also
        // accepts the three axis-name words, because it reads its target from them.
        string[] words = HeidenhainApprDepSyntax.WordsOf( syntaxType );
        bool allowAxisWords = isDeparture && syntaxType == StringTable.LineCircleType();

        bool IsKnownWord( string word )
        {
            return words.Contains( word )
                || allowAxisWords && ( word == StringTable.CachedText152()
                    || word == StringTable.CachedText153()
                    || word == StringTable.CachedText154() );
        }

        // The type word and the axes entry are always allowed. Words parsed as modifiers that
        // belong to this type are flagged as misplaced, and any other top-level key not in the
        // list is flagged as unknown.
        foreach ( var entry in syntax.ToList() )
        {
            string key = entry.Key;
            if ( key == StringTable.CachedText295() || key == StringTable.AxesKey() )
                continue;
            if ( key == StringTable.ModifierWordsKey() )
            {
                if ( entry.Value is JsonObject modifiers )
                {
                    foreach ( string word in modifiers.Select( kv => kv.Key ).ToList() )
                    {
                        if ( IsKnownWord( word ) )
                            progress?.ValidationWarningFmt( carrier, StringTable.MisplacedWordKey(),
                                FormattableStringFactory.Create( StringTable.MisplacedWordFormat(), label, word ), null );
                    }
                }
            }
            else if ( !IsKnownWord( key ) )
            {
                WarnUnknownWord( progress, carrier, label, key );
            }
        }
    }

    private static void WarnUnknownWord( NcDiagnosticProgress? progress, ISentenceCarrier carrier,
        string label, string word )
    {
        progress?.ValidationWarningFmt( carrier, StringTable.UnknownWordKey(),
            FormattableStringFactory.Create( StringTable.UnknownWordFormat(), label, word ), null );
    }

    private static void WarnMissingParameter( NcDiagnosticProgress? progress, ISentenceCarrier carrier,
        string label, string parameter, bool isDeparture )
    {
        // The same parameter check serves both block kinds; only the diagnostic key and format
        // differ.
        if ( isDeparture )
            progress?.ValidationWarningFmt( carrier, StringTable.DepartureParameterMissingKey(),
                FormattableStringFactory.Create( StringTable.DepartureParameterMissingFormat(), label, parameter ), null );
        else
            progress?.ValidationWarningFmt( carrier, StringTable.ApproachParameterMissingKey(),
                FormattableStringFactory.Create( StringTable.ApproachParameterMissingFormat(), label, parameter ), null );
    }

    private static void WarnValueTooSmall( NcDiagnosticProgress? progress, ISentenceCarrier carrier,
        string label, string parameter, double value, bool isDeparture )
    {
        if ( isDeparture )
            progress?.ValidationWarningFmt( carrier, StringTable.DepartureValueTooSmallKey(),
                FormattableStringFactory.Create( StringTable.DepartureValueTooSmallFormat(), label, parameter, value ), null );
        else
            progress?.ValidationWarningFmt( carrier, StringTable.ApproachValueTooSmallKey(),
                FormattableStringFactory.Create( StringTable.ApproachValueTooSmallFormat(), label, parameter, value ), null );
    }

    private static void WarnOutOfRange( NcDiagnosticProgress? progress, ISentenceCarrier carrier,
        string label, string parameter, double value )
    {
        progress?.ValidationWarningFmt( carrier, StringTable.ValueOutOfRangeKey(),
            FormattableStringFactory.Create( StringTable.ValueOutOfRangeFormat(), label, parameter, value ), null );
    }

    private static void RequireApproachCompensation( bool compensated, string label,
        ISentenceCarrier carrier, NcDiagnosticProgress? progress )
    {
        // Compensation-dependent types still run without compensation; the missing side just makes
        // sideSign -1 and the radius usually 0.
        if ( compensated )
            return;
        progress?.ValidationWarningFmt( carrier, StringTable.ApproachCompensationRequiredKey(),
            FormattableStringFactory.Create( StringTable.ApproachCompensationRequiredFormat(), label ), null );
    }

    private static void RequireDepartureCompensation( bool compensated, string label,
        ISentenceCarrier carrier, NcDiagnosticProgress? progress )
    {
        if ( compensated )
            return;
        progress?.ValidationWarningFmt( carrier, StringTable.DepartureCompensationRequiredKey(),
            FormattableStringFactory.Create( StringTable.DepartureCompensationRequiredFormat(), label ), null );
    }

    private static void WarnNoTangentPoint( NcDiagnosticProgress? progress, ISentenceCarrier carrier,
        string label, string subject, double radius )
    {
        progress?.ValidationWarningFmt( carrier, StringTable.TangentPointMissingKey(),
            FormattableStringFactory.Create( StringTable.TangentPointMissingFormat(), label, subject, radius ), null );
    }

    /// <summary>
    /// Returns the retract point in the frame the path nodes store, or null when there is no
    /// M-function entry or it gives no Z limit. transform is set on every path, including the null
    /// ones.
    /// </summary>
    private static vec3d_t? ResolveMCStart( JsonObject pieceJson, JsonObject opSyntax,
        LazyLinkedListNode<SyntaxPiece> node, List<INcDependency>? ncDependencyList,
        ISentenceCarrier carrier, NcDiagnosticProgress? progress,
        out double startFeedrate, out mat4d_t transform )
    {
        startFeedrate = 0;
        transform = TransformationUtil.GetComposedTransform( pieceJson );
        // When the piece has dynamic transform entries, its own composed transform may already
        // reflect the new rotary pose. The retract move therefore uses the transform of the last
        // piece that had a real machine position.
        if ( TransformationUtil.HasDynamicEntry( pieceJson )
            && FindPreviousMachineTransform( node ) is { } previousTransform )
        {
            transform = previousTransform;
        }

        if ( opSyntax[ StringTable.CachedString836() ] is not JsonObject mFunction )
            return null;
        // The M-function entry is consumed here even when no Z limit results, so it is not
        // processed again.
        opSyntax.Remove( StringTable.CachedString836() );

        // The retract keeps the previous machine X and Y and moves only Z to the limit; with no
        // previous machine position it starts from the origin.
        vec3d_t previousMc = ProgramXyzUtil.FindPreviousMc( node ) ?? vec3d_t.Zero;
        double? zLimit = HeidenhainMFunctionSyntax.ResolveZLimit( mFunction, previousMc, ncDependencyList, carrier, progress );
        if ( zLimit is null )
            return null;

        if ( mFunction[ StringTable.CachedText321() ] is JsonValue feedValue
            && feedValue.TryGetValue<double>( out double feed ) && feed > 0 )
        {
            // The M-function feed is taken as mm/min and converted to mm/s; non-positive or
            // unreadable values leave startFeedrate at 0, meaning no feedrate on that node.
            startFeedrate = MathUtil.Convert_mmdmin_To_mmds( feed );
        }
        return new vec3d_t( previousMc.X, previousMc.Y, zLimit.Value ) * transform.GetInverse();
    }

    private static mat4d_t? FindPreviousMachineTransform( LazyLinkedListNode<SyntaxPiece> node )
    {
        for ( var current = node.Previous; current != null; current = current.Previous )
        {
            // Pieces whose machine position is missing or entirely NaN are skipped, so the
            // transform comes from a piece with a usable position.
            if ( SoftNcUtil.GetMachineStateVec3d( current.Value.JsonObject, StringTable.MachinePositionKey() ) is { } mc
                && !mc.IsAllNaN )
            {
                return TransformationUtil.GetComposedTransform( current.Value.JsonObject );
            }
        }
        return null;
    }

    private static bool ResolveRapid( JsonObject pieceJson, JsonObject opSyntax, bool isAppr )
    {
        // The rapid word is read and both it and the auto-feed word are then removed, so neither
        // survives in the piece.
        bool rapidWord = SoftNcUtil.HasFlagInArray( opSyntax, StringTable.RapidWord() );
        SoftNcUtil.RemoveFlagFromArray( opSyntax, StringTable.RapidWord() );
        SoftNcUtil.RemoveFlagFromArray( opSyntax, StringTable.AutoFeedWord() );

        // Departure uses the rapid word alone, while the approach also honours explicit mode flags
        // and the piece's current motion mode.
        if ( !isAppr )
            return rapidWord;
        if ( SoftNcUtil.HasFlagInArray( opSyntax, StringTable.RapidMode() ) )
        {
            SoftNcUtil.RemoveFlagFromArray( opSyntax, StringTable.RapidMode() );
            return true;
        }
        if ( SoftNcUtil.HasFlagInArray( opSyntax, StringTable.FeedMode() ) )
        {
            SoftNcUtil.RemoveFlagFromArray( opSyntax, StringTable.FeedMode() );
            return rapidWord;
        }
        // Without any explicit flag or word, the approach follows the motion mode already recorded
        // on the piece.
        if ( !rapidWord )
            return pieceJson[ StringTable.MotionModeKey() ]?.AsObject()?[ StringTable.KindKey() ]?.GetValue<string>()
                == StringTable.RapidMode();
        return true;
    }

    private static double ResolveFeedrate( bool rapid, double feedrate, string label,
        ISentenceCarrier carrier, NcDiagnosticProgress? progress )
    {
        // Returning 0 for rapid lets CreateLineNode omit the feedrate, so the move is treated as
        // rapid downstream.
        if ( rapid )
            return 0;
        if ( feedrate > 0 )
            return feedrate;
        progress?.ValidationWarningFmt( carrier, StringTable.FeedrateMissingKey(),
            FormattableStringFactory.Create( StringTable.FeedrateMissingFormat(), label ), null );
        return 0;
    }

    private static double ResolvePrecedingFeedrate( LazyLinkedListNode<SyntaxPiece> node, string label,
        ISentenceCarrier carrier, NcDiagnosticProgress? progress )
    {
        var (rapid, feedrate) = FindPrecedingMotionState( node );
        if ( rapid )
            return 0;
        if ( feedrate > 0 )
            return feedrate;
        progress?.ValidationWarningFmt( carrier, StringTable.PrecedingFeedrateMissingKey(),
            FormattableStringFactory.Create( StringTable.PrecedingFeedrateMissingFormat(), label ), null );
        return 0;
    }

    private static double ResolveArcFeedrate( bool rapid, double feedrate, List<INcDependency>? ncDependencyList,
        int planeNormalDir, double radius, double angleDeg, double depth )
    {
        // A real feedrate is used as is. Rapid arcs, or arcs without a feedrate, get the slowest
        // in-plane axis rapid rate, further limited on helices by the plane-normal axis.
        if ( !rapid && feedrate > 0 )
            return feedrate;

        IRapidFeedrateConfig? config = ncDependencyList?.OfType<IRapidFeedrateConfig>().FirstOrDefault();
        double rate = double.PositiveInfinity;
        for ( int axis = 0; axis < 3; axis++ )
        {
            if ( axis != planeNormalDir )
                rate = Math.Min( rate, GetAxisRapidRate( config, axis ) );
        }
        if ( depth > 0 )
        {
            // For a helix the plane-normal axis moves depth while the tool travels helixLength, so
            // its rate limit is scaled by helixLength / depth. For example, radius 10, 90° and
            // depth 5 give about 15.71 and 16.49, so a 10000 mm/min normal axis allows about 32970
            // mm/min along the path.
            double arcLength = radius * MathUtil.ToRad( angleDeg );
            double helixLength = Math.Sqrt( arcLength * arcLength + depth * depth );
            rate = Math.Min( rate, GetAxisRapidRate( config, planeNormalDir ) * helixLength / depth );
        }
        // The result falls back to the default rate when no limit was found, then converts from
        // mm/min to mm/s.
        if ( double.IsPositiveInfinity( rate ) || rate <= 0 )
            rate = DefaultRapidRate_mmdmin;
        return MathUtil.Convert_mmdmin_To_mmds( rate );
    }

    private static double GetAxisRapidRate( IRapidFeedrateConfig? config, int axis )
    {
        double rate = config != null ? config.GetLinearAxisRapidRate_mmdmin( AxisName( axis ) ) : 0;
        // The negated comparison also sends NaN to the default rate, not only zero and negative
        // values.
        if ( !( rate > 0 ) )
            return DefaultRapidRate_mmdmin;
        return rate;
    }

    private static (bool Rapid, double Feedrate) FindPrecedingMotionState( LazyLinkedListNode<SyntaxPiece> node )
    {
        bool? rapid = null;
        double? feedrate = null;
        var previous = node.Previous;
        if ( previous == null )
            return (false, 0);

        // Walks back from the preceding piece until both values are found. Rapid comes from the
        // nearest piece with a motion object or a motion path, and feedrate from the nearest piece
        // carrying the feedrate entry.
        foreach ( var current in previous.EnumerateBack() )
        {
            var json = current.Value.JsonObject;
            if ( !rapid.HasValue )
            {
                var motion = json[ StringTable.CachedText294() ]?.AsObject();
                if ( motion != null )
                {
                    // For this motion kind the mode word decides; if it is absent the search
                    // continues to earlier pieces.
                    if ( motion[ StringTable.KindKey() ]?.GetValue<string>() == StringTable.CachedString836() )
                    {
                        string? mode = motion[ StringTable.CachedString837() ]?.GetValue<string>();
                        if ( mode != null )
                            rapid = mode == StringTable.RapidMode();
                    }
                    else
                    {
                        rapid = motion[ StringTable.RapidFlagKey() ]?.GetValue<bool>() ?? false;
                    }
                }
                else if ( json[ StringTable.MotionPathKey() ] != null )
                {
                    rapid = json[ StringTable.MotionModeKey() ]?.AsObject()?[ StringTable.KindKey() ]?.GetValue<string>()
                        == StringTable.RapidMode();
                }
            }
            if ( !feedrate.HasValue && json[ StringTable.CachedText217() ] != null )
                feedrate = RapidMotionMath.ReadMachineFeedrateMmds( json );
            if ( rapid.HasValue && feedrate.HasValue )
                break;
        }
        // A missing value defaults to feed mode or feedrate 0, which makes
        // ResolvePrecedingFeedrate warn.
        return (rapid.GetValueOrDefault(), feedrate.GetValueOrDefault());
    }

    private static (string Side, double Radius) ResolveCompensation( LazyLinkedListNode<SyntaxPiece> node,
        JsonObject opSyntax, List<INcDependency>? ncDependencyList )
    {
        string? word = null;
        // Left is checked first, so a block carrying both words resolves to left. A word counts
        // whether it is a key or a flag in the array.
        foreach ( string candidate in new[] { StringTable.LeftCompensationWord(), StringTable.RightCompensationWord() } )
        {
            if ( opSyntax[ candidate ] != null || SoftNcUtil.HasFlagInArray( opSyntax, candidate ) )
            {
                word = candidate;
                break;
            }
        }

        if ( word == null )
        {
            // An explicit cancel word turns compensation off with radius 0, ignoring any inherited
            // state.
            if ( opSyntax[ StringTable.CachedString859() ] != null
                || SoftNcUtil.HasFlagInArray( opSyntax, StringTable.CachedString859() ) )
                return (StringTable.NoCompensation(), 0);

            // Without a side word, an active left or right side from the preceding piece is kept
            // along with its stored radius; an unreadable radius becomes 0.
            string side = GetPreviousCompensationSide( node );
            if ( side == StringTable.LeftCompensation() || side == StringTable.RightCompensation() )
            {
                var state = node.Previous?.Value.JsonObject[ StringTable.CompensationStateKey() ]?.AsObject();
                return (side, state?[ StringTable.CompensationRadiusKey() ] is JsonValue radiusValue
                    && radiusValue.TryGetValue<double>( out double radius ) ? radius : 0);
            }
            return (StringTable.NoCompensation(), 0);
        }

        double toolRadius = 0;
        // The radius comes from the tool offset table only for a non-zero offset index and a
        // config that knows that index; otherwise it stays 0, so contourStart equals the
        // programmed target.
        if ( ( opSyntax[ word ] as JsonObject )?[ StringTable.CachedText327() ] is JsonValue offsetValue
            && offsetValue.TryGetValue<int>( out int offsetIndex ) && offsetIndex != 0 )
        {
            IToolOffsetConfig? config = ncDependencyList?.OfType<IToolOffsetConfig>().FirstOrDefault();
            if ( config != null && config.TryGetToolRadiusOffset_mm( offsetIndex, out double offset ) )
                toolRadius = offset;
        }
        return (word == StringTable.LeftCompensationWord() ? StringTable.LeftCompensation() : StringTable.RightCompensation(),
            toolRadius);
    }

    private static string GetPreviousCompensationSide( LazyLinkedListNode<SyntaxPiece> node )
    {
        // A program reset edge clears any compensation, so the state is never inherited across it.
        if ( ProgramEndSyntax.IsResetEdge( node ) )
            return StringTable.NoCompensation();
        return node.Previous?.Value.JsonObject[ StringTable.CompensationStateKey() ]?.AsObject()
            ?[ StringTable.CompensationSideKey() ]?.GetValue<string>()
            ?? StringTable.NoCompensation();
    }

    private static vec3d_t RotateAround( vec3d_t vector, vec3d_t axis, double angle )
    {
        double cos = Math.Cos( angle );
        double sin = Math.Sin( angle );
        // Rodrigues' rotation of vector about axis by angle radians; the result is only a pure
        // rotation when axis has unit length.
        return vector * cos + axis.GetCross( vector ) * sin + axis * ( axis.Dot( vector ) * ( 1 - cos ) );
    }

    private static int CountFullTurns( double angleDeg )
    {
        // The small epsilon makes exact multiples count fully despite rounding. For example, 360
        // gives 1, 450 gives 1 and 90 gives 0.
        return (int)Math.Floor( angleDeg / 360 + AngleEpsilon );
    }

    private static double SweepAngle( vec3d_t center, vec3d_t from, vec3d_t to, bool ccw, vec3d_t axis )
    {
        vec3d_t fromRadial = from - center;
        vec3d_t toRadial = to - center;
        // atan2 of the cross and dot terms gives the signed angle from `from` to `to` about axis
        // in (-π, π].
        double angle = Math.Atan2( axis.GetCross( fromRadial ).Dot( toRadial ), fromRadial.Dot( toRadial ) );
        // Negating for clockwise and then wrapping into [0, 2π) gives the travelled sweep. For
        // example, a quarter turn the wrong way becomes 3π/2, and coincident points give 0.
        if ( !ccw )
            angle = -angle;
        if ( angle < 0 )
            angle += 2 * Math.PI;
        return angle;
    }

    private static bool TryFindTangentPoint( vec3d_t center, double radius, vec3d_t axis, int planeNormalDir,
        bool ccw, vec3d_t throughPoint, bool startsAtPoint, out vec3d_t tangentPoint )
    {
        tangentPoint = center;
        // Work is done in the plane, so the tangent point keeps the centre's plane-normal
        // coordinate and callers must set its height.
        vec3d_t toPoint = PlaneNormalUtil.ZeroComponent( throughPoint - center, planeNormalDir );
        double distance = toPoint.Length;
        if ( distance < LengthEpsilon )
            return false;
        // A point already on the circle is its own tangent point.
        if ( Math.Abs( distance - radius ) <= LengthEpsilon )
        {
            tangentPoint = center + toPoint / distance * radius;
            return true;
        }
        // A point inside the circle has no tangent line, so the search fails.
        if ( distance < radius )
            return false;

        // halfAngle is the angle at the centre between the direction to the point and the
        // direction to a tangent point. For example, r = 3 and d = 5 give acos(0.6) ≈ 53.13°, with
        // a tangent segment of length 4.
        double halfAngle = Math.Acos( radius / distance );
        vec3d_t unit = toPoint / distance;
        vec3d_t perpendicular = axis.GetCross( unit );
        foreach ( int sign in new[] { 1, -1 } )
        {
            vec3d_t radial = ( unit * Math.Cos( halfAngle ) + perpendicular * ( sign * Math.Sin( halfAngle ) ) ) * radius;
            vec3d_t candidate = center + radial;
            // Of the two tangent points, the one kept is where the circle's direction of travel
            // agrees with the straight move: leaving the point for an approach, or heading to it
            // for a departure.
            vec3d_t motion = ccw ? axis.GetCross( radial ) : radial.GetCross( axis );
            vec3d_t travel = startsAtPoint ? candidate - throughPoint : throughPoint - candidate;
            if ( motion.Dot( travel ) > 0 )
            {
                tangentPoint = candidate;
                return true;
            }
        }
        return false;
    }

    private static string AxisName( int axis )
    {
        // Index 0 and 1 map to the first two axis words, and any other value maps to the third.
        return axis switch
        {
            0 => StringTable.CachedText152(),
            1 => StringTable.CachedText153(),
            _ => StringTable.CachedText154(),
        };
    }

    private static void SyncPathModeToMachineGeometry( LazyLinkedListNode<SyntaxPiece> node,
        JsonObject pieceJson, List<INcDependency>? ncDependencyList )
    {
        // The previous motion object is dropped so that the piece carries no motion description of
        // its own.
        pieceJson.Remove( StringTable.CachedText294() );
        if ( pieceJson[ StringTable.MachinePositionKey() ] is not JsonObject machinePosition )
            return;

        IMachineAxisConfig? axisConfig = ncDependencyList?.OfType<IMachineAxisConfig>().FirstOrDefault();
        vec3d_t previousAbc = PivotTransformUtil.ResolveEndpointAbc( node, axisConfig );
        bool changed = false;
        // Each rotary axis that differs from the value on an earlier piece is reset to that value,
        // or removed if no earlier piece had one.
        foreach ( string axis in RapidMotionMath.RotaryAxisNames )
        {
            if ( machinePosition[ axis ] is JsonValue value && value.TryGetValue<double>( out double current ) )
            {
                double? previous = FindPreviousAxisValue( node, axis );
                if ( previous != current )
                {
                    if ( previous is { } previousValue )
                        machinePosition[ axis ] = previousValue;
                    else
                        machinePosition.Remove( axis );
                    changed = true;
                }
            }
        }

        // Only pieces with dynamic transform entries need rebuilding; the machine position goes
        // back to the previous machine point and the entries are rebuilt for the restored rotary
        // pose.
        if ( !changed || !TransformationUtil.HasDynamicEntry( pieceJson ) )
            return;

        if ( ProgramXyzUtil.FindPreviousMc( node ) is { } previousMc )
            SoftNcUtil.SetVec3d( pieceJson, StringTable.MachinePositionKey(), previousMc );
        // A missing tool length is treated as 0 when rebuilding.
        double toolLength = pieceJson[ StringTable.ToolStateKey() ]?[ StringTable.ToolLengthKey() ]?.GetValue<double>() ?? 0;
        TransformationUtil.RebuildDynamicEntriesAtAbc( pieceJson,
            PivotTransformUtil.ResolveEndpointAbc( node, axisConfig ), previousAbc,
            ncDependencyList?.OfType<IMachineKinematics>().FirstOrDefault(), toolLength );
    }

    private static double? FindPreviousAxisValue( LazyLinkedListNode<SyntaxPiece> node, string axis )
    {
        // Returns the value from the nearest earlier piece whose machine position has the axis, or
        // null if none does.
        for ( var current = node.Previous; current != null; current = current.Previous )
        {
            if ( current.Value.JsonObject[ StringTable.MachinePositionKey() ] is JsonObject position
                && position[ axis ] is JsonValue value
                && value.TryGetValue<double>( out double result ) )
            {
                return result;
            }
        }
        return null;
    }

    private static bool HasAxisWord( JsonObject syntax, string axis )
    {
        // Substring test on the axes string, using ordinal comparison.
        return syntax[ StringTable.AxesKey() ]?.GetValue<string>()?.Contains( axis, StringComparison.Ordinal ) ?? false;
    }

    private static JsonObject CreateLineNode( vec3d_t position, mat4d_t transform, double feedrate )
    {
        var pathNode = new JsonObject();
        // The node stores the machine-frame point and the program-frame end position side by side.
        SoftNcUtil.SetVec3d( pathNode, StringTable.MachinePositionKey(), position * transform );
        SoftNcUtil.SetVec3d( pathNode, StringTable.EndPositionKey(), position );
        var motion = new JsonObject { [ StringTable.CachedText295() ] = StringTable.LineMotionType() };
        // Zero or negative feedrates are left out, which is how rapid moves are marked.
        if ( feedrate > 0 )
            motion[ StringTable.FeedrateKey() ] = feedrate;
        pathNode[ StringTable.CachedText294() ] = motion;
        return pathNode;
    }

    private static JsonObject CreateArcNode( vec3d_t start, vec3d_t end, vec3d_t center, bool ccw, int turns,
        mat4d_t transform, double feedrate )
    {
        var pathNode = new JsonObject();
        // Arc nodes always carry a feedrate. ResolveArcFeedrate supplies a positive one even for
        // rapid arcs, since the arc's speed cannot be left unset.
        SoftNcUtil.SetVec3d( pathNode, StringTable.MachinePositionKey(), end * transform );
        SoftNcUtil.SetVec3d( pathNode, StringTable.ArcStartKey(), start );
        SoftNcUtil.SetVec3d( pathNode, StringTable.EndPositionKey(), end );
        SoftNcUtil.SetVec3d( pathNode, StringTable.ArcCenterKey(), center );
        pathNode[ StringTable.ArcCcwKey() ] = ccw;
        pathNode[ StringTable.ArcTurnsKey() ] = turns;
        pathNode[ StringTable.CachedText294() ] = new JsonObject
        {
            [ StringTable.CachedText295() ] = StringTable.ArcMotionType(),
            [ StringTable.FeedrateKey() ] = feedrate,
        };
        return pathNode;
    }

    private static void AddApprDeptMachinePath1Node( LazyLinkedListNode<SyntaxPiece> node,
        JsonObject pieceJson, string syntaxPosStr, JsonArray machinePathNodes,
        vec3d_t endPosition, mat4d_t mMachine, bool rapid, int axisNodeIndex,
        vec3d_t startPosition, int insertIndex )
    {
        // When a dynamic-transform piece changes a rotary axis, a line back to startPosition is
        // inserted, and that inserted node becomes the one that carries the rotation. For example,
        // nodes [retract, approach, arc] with insertIndex 1 gain a line to previous at index 1.
        if ( TransformationUtil.HasDynamicEntry( pieceJson )
            && pieceJson[ StringTable.MachinePositionKey() ] is JsonObject axisObject
            && RapidMotionMath.RotaryAxisNames.Any( axis =>
                axisObject[ axis ] is JsonValue value
                && value.TryGetValue<double>( out double current )
                && FindPreviousAxisValue( node, axis ) != current ) )
        {
            int index = Math.Min( Math.Max( insertIndex, 0 ), machinePathNodes.Count );
            // The inserted move borrows the feedrate of the node it is placed before, or 0 (rapid)
            // when it is appended at the end.
            double feedrate = index < machinePathNodes.Count
                && machinePathNodes[ index ] is JsonObject nextNode
                && nextNode[ StringTable.CachedText294() ] is JsonObject nextMotion
                && nextMotion[ StringTable.FeedrateKey() ] is JsonValue feedValue
                && feedValue.TryGetValue<double>( out double nextFeedrate )
                ? nextFeedrate
                : 0;
            machinePathNodes.Insert( index, CreateLineNode( startPosition, mMachine, feedrate ) );
            axisNodeIndex = index;
        }

        // The index is clamped into the node list, and an empty list gives -1, which skips the
        // rotary pass.
        int lastIndex = Math.Min( Math.Max( axisNodeIndex, 0 ), machinePathNodes.Count - 1 );
        if ( lastIndex >= 0 && pieceJson[ StringTable.MachinePositionKey() ] is JsonObject machinePosition )
        {
            foreach ( string axis in RapidMotionMath.RotaryAxisNames )
            {
                if ( machinePosition[ axis ] is not JsonValue value || !value.TryGetValue<double>( out double current ) )
                    continue;
                double? previous = FindPreviousAxisValue( node, axis );
                if ( previous == current )
                    continue;

                // The changed axis gets its new value on the chosen node, and every earlier node
                // gets the previous value, so the rotation takes place on exactly that move.
                if ( machinePathNodes[ lastIndex ] is JsonObject targetNode
                    && targetNode[ StringTable.MachinePositionKey() ] is JsonObject targetPosition )
                {
                    targetPosition[ axis ] = current;
                }
                if ( previous is { } previousValue )
                {
                    for ( int i = 0; i < lastIndex; i++ )
                    {
                        if ( machinePathNodes[ i ] is JsonObject earlierNode
                            && earlierNode[ StringTable.MachinePositionKey() ] is JsonObject earlierPosition )
                        {
                            earlierPosition[ axis ] = previousValue;
                        }
                    }
                }
            }
        }

        // The piece's own motion object is replaced by the mode and the path. The path kind is the
        // label, so later stages can tell which block type produced it.
        pieceJson.Remove( StringTable.CachedText294() );
        pieceJson[ StringTable.MotionModeKey() ] = new JsonObject
        {
            [ StringTable.KindKey() ] = rapid ? StringTable.RapidMode() : StringTable.FeedMode(),
        };
        pieceJson[ StringTable.MotionPathKey() ] = new JsonObject
        {
            [ StringTable.KindKey() ] = syntaxPosStr,
            [ StringTable.PathsKey() ] = machinePathNodes,
        };
        // The piece's machine position is set to the end of the generated path mapped through
        // mMachine.
        SoftNcUtil.SetVec3d( pieceJson, StringTable.MachinePositionKey(), endPosition * mMachine );
    }
}
