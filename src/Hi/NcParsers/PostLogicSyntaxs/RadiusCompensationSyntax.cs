/*
 * Applies cutter radius compensation to one parsed program piece at a time. Each piece is a node
 * in a linked list and carries a JSON object. Build reads and strips any compensation word and
 * tool number on the piece, inherits the missing ones from the state recorded on the previous
 * piece, and writes a new state object for the next piece to inherit. With a nonzero offset it
 * computes the compensated point: at compensation start, at a corner between two segments, or
 * along a straight run. Arcs are rewritten as transient entries, and polar-plane pieces go through
 * ApplyPolarCompensation. Pieces must be built in list order, because each one reads states,
 * compensated points and pending arc starts that earlier pieces wrote on their own or on later
 * nodes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using App.Localization;
using App.Motion;
using Hi.Common.Collections;
using Hi.Geom;
using Hi.NcParsers.Dependencys;
using Hi.NcParsers.LogicSyntaxs;
using Hi.NcParsers.Syntaxs;

namespace Hi.NcParsers.PostLogicSyntaxs;

///<inheritdoc/>
public class RadiusCompensationSyntax : Syntaxs.ISituNcSyntax {
    ///<inheritdoc/>
    public static void Reg(Common.XmlUtils.XFactory factory = null) {
        // Registers CncBrandDependency as well, because Build looks that dependency up in its
        // dependency list.
        factory ??= Common.XmlUtils.XFactory.Default;
        Dependencys.CncBrandDependency.Reg(factory);
        // TryAdd keeps a generator already registered under XName, so calling Reg again leaves the
        // first generator in place.
        factory.Generators.TryAdd(XName, (e, srcDir, cacheDir, prg, objs) => new RadiusCompensationSyntax());
    }

    ///<inheritdoc/>
    public static string XName {
        get { return StringTable.CachedString3017(); }
    }

    ///<inheritdoc/>
    public System.Xml.Linq.XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly) {
        // The element has no attributes or children because the syntax keeps no settings, and the
        // XElement constructor ignores its source element.
        return new System.Xml.Linq.XElement(XName);
    }

    ///<inheritdoc cref="RadiusCompensationSyntax"/>
    public RadiusCompensationSyntax() {
    }

    ///<inheritdoc cref="RadiusCompensationSyntax()"/>
    public RadiusCompensationSyntax(System.Xml.Linq.XElement src) {
    }

    ///<inheritdoc/>
    public string Name {
        get { return XName; }
    }

    private const string
    PolarCompTransientBeginKey = "_PolarCompTransientBegin", // 极坐标刀具半径补偿瞬态开始
    RadiusCompTransientBeginKey = "_RadiusCompTransientBegin"; // 刀具半径补偿瞬态开始

    /// <summary>
    /// Plane normal axis index used for every polar piece, in place of the plane selected on that
    /// piece.
    /// </summary>
    private const int
    PolarPlaneNormalDir = 2;

    /// <summary>
    /// GetRadiusCompName and GetTnum check these in order. Build maps the first name to direction
    /// CachedString3022 with a positive offset, and any other name to CachedString3021 with the
    /// offset negated.
    /// </summary>
    private static readonly string[]
    RadiusCompModeNames = [
        StringTable.GetString355(),
        StringTable.GetString356()];

    public const string MotionProgramXyzKey = "MotionProgramXyz";

    public const string ArcBeginProgramXyzKey = "ArcBeginProgramXyz";

    private const string CompensatedProgramXyzKey = "CompensatedProgramXyz";

    /// <inheritdoc/>
    public void Build(Common.Collections.LazyLinkedListNode<Syntaxs.SyntaxPiece> syntaxPieceNode, List<Dependencys.INcDependency> ncDependencyList, NcDiagnosticProgress ncDiagnosticProgress) {
        // The nested object holds the words as written on this piece, while the outer object holds
        // the computed states. GetRadiusCompName and GetTnum return null when the nested object is
        // null.
        System.Text.Json.Nodes.JsonObject syntaxPieceJsonObj = syntaxPieceNode.Value.JsonObject;
        System.Text.Json.Nodes.JsonObject currJsonObj = SoftNcUtil.GetNestedObject(syntaxPieceJsonObj);

        //当前段是否有刀具半径补偿句法
        string currRadiusCompName = GetRadiusCompName(currJsonObj);
        int? currTnum = GetTnum(currJsonObj);
        // The words are removed only when present, so later steps do not treat them as new on this
        // piece.
        if (currRadiusCompName != null || currTnum != null) {
            RemoveRadiusCompSyntax(currJsonObj);
        }
        // Pruning comes after the removal, so nested entries emptied by it do not stay behind as
        // empty objects.
        SoftNcUtil.PruneEmptyEntries(syntaxPieceJsonObj);

        string radiusCompName = currRadiusCompName;
        int? tnum = currTnum;

        // Only the immediately previous piece is consulted, and it must have a recorded name. A
        // reset edge forces the name SetRadiusCompCancelState records while the tool number still
        // carries over. Example: previous state (first mode, T3) and no words here and no reset
        // edge gives first mode with T3.
        if (GetPrevRadiusCompInfo(syntaxPieceNode) is ( string prevName, int prevTnum)) {
            radiusCompName ??= ProgramEndSyntax.IsResetEdge(syntaxPieceNode) ? StringTable.CachedString859() : prevName; 
            tnum ??= prevTnum;
        }

        // Runs before the cancel return, so a plane change on a piece that ends compensation is
        // still reported.
        CheckPlaneChange(syntaxPieceNode, syntaxPieceJsonObj, ncDiagnosticProgress);

        // A cancel state is still written, with tool 0 when none is known, so the next piece
        // inherits a defined off state. The machine position is restored only when this piece
        // itself carried the cancel flag.
        if (radiusCompName == null || radiusCompName == StringTable.CachedString859()) {
            SetRadiusCompCancelState(syntaxPieceJsonObj, tnum.GetValueOrDefault());
            if (currRadiusCompName == StringTable.CachedString859()) RestoreResetEdgeMachineXyz(syntaxPieceNode, syntaxPieceJsonObj);
            return;
        }

        IToolOffsetConfig toolOffsetConfig = ncDependencyList.OfType<IToolOffsetConfig>().FirstOrDefault();
        double toolOffset_mm = 0;
        // Tool 0 or no tool leaves the offset at zero without any warning.
        if (tnum is int tnum1 && tnum1 != 0) {
            // The offset is reset to zero after a failed lookup because the out value is not used.
            // The warning is given only when this piece carried a word or tool number, so an
            // inherited mode does not warn on every piece. The last argument picks one of two
            // texts depending on whether any offset config exists.
            if (toolOffsetConfig == null || !toolOffsetConfig.TryGetToolRadiusOffset_mm(tnum1, out toolOffset_mm)) {
                toolOffset_mm = 0;
                if (currRadiusCompName != null || currTnum != null) {
                    ncDiagnosticProgress?.ConfigurationWarningFmt(
                        syntaxPieceNode.Value,
                        StringTable.CachedString3018(),
                        FormattableStringFactory.Create(StringTable.CachedString3019(),
                            radiusCompName, tnum1, tnum1,
                            toolOffsetConfig == null ? StringTable.CachedString3020() : StringTable.CachedText17()),
                        null);
                }
            }
        }

        // Example: a 5 mm offset under the second mode name gives direction CachedString3021 and
        // radiusCompOffset -5. The stored state keeps the unsigned 5.
        string radiusCompDir = radiusCompName == StringTable.GetString355() ? StringTable.CachedString3022() : StringTable.CachedString3021();
        double radiusCompOffset = radiusCompDir == StringTable.CachedString3022() ? toolOffset_mm : -toolOffset_mm;
        // Written even when the offset is zero, so the mode and tool persist on later pieces.
        SetRadiusCompState(syntaxPieceJsonObj, radiusCompDir, radiusCompName, tnum.GetValueOrDefault(), toolOffset_mm);
        
        bool isCompensationStart = IsCompensationStart(syntaxPieceNode);
        // A negative offset at compensation start is reported only for the one brand value tested
        // here. The piece is still processed.
        if (toolOffset_mm < 0 & isCompensationStart) {
            var cncBrandDependency = ncDependencyList.OfType<CncBrandDependency>().FirstOrDefault();
            if (cncBrandDependency?.Brand == StringTable.CachedText269())
                ncDiagnosticProgress?.ValidationWarningFmt(
                    syntaxPieceNode.Value,
                    StringTable.CachedString3023(),
                    FormattableStringFactory.Create(StringTable.CachedString3024(),
                        tnum.GetValueOrDefault(), toolOffset_mm, radiusCompDir),
                    null);
        }

        // With a zero offset nothing is moved, and the machine position set by other steps is
        // kept.
        if (toolOffset_mm == 0) return;

        // Any piece carrying the polar key takes the polar branch, whatever its motion.
        if (syntaxPieceJsonObj[StringTable.GetString461()] != null) {
            ApplyPolarCompensation(syntaxPieceNode, syntaxPieceJsonObj, radiusCompOffset);
            return;
        }
        // The code continues only for a piece with a motion object and no transient object. A
        // piece that already has a transient is left as it is.
        if (syntaxPieceJsonObj[StringTable.CachedText294()] == null && syntaxPieceJsonObj[StringTable.GetString453()] == null)
            return;
        if (syntaxPieceJsonObj[StringTable.GetString453()] != null)
            return;

        JsonObject motionObj = syntaxPieceJsonObj[StringTable.CachedText294()]?.AsObject();
        if (motionObj == null) return;
        string motionClass = motionObj[StringTable.CachedText295()]?.GetValue<string>();
        // Prefers the last compensated point of the current run, and falls back to the last
        // program position.
        vec3d_t prevCompXyz = FindPreviousCompensatedXyz(syntaxPieceNode) ?? ProgramXyzUtil.GetLastProgramXyz(syntaxPieceNode);
        if (SoftNcUtil.GetVec3d(syntaxPieceJsonObj, StringTable.GetString553(), syntaxPieceNode.Value, ncDiagnosticProgress) is not vec3d_t programXyz)
            return;

        // Null when a boundary comes before any further motion. The current direction then stands
        // in for the next one.
        var nextInfo = FindNextMotion(syntaxPieceNode);
        int planeNormalDir = PlaneSelectSyntax.GetPlaneNormalDir(syntaxPieceJsonObj);
        vec3d_t precedingXyz = GetPrecedingXyz(syntaxPieceNode).GetValueOrDefault(prevCompXyz);
        vec3d_t? currTangent = GetCurrentTangent(precedingXyz, programXyz, motionObj, planeNormalDir);
        vec3d_t? nextTangent = nextInfo.HasValue ? GetNextTangent(programXyz, nextInfo.Value) : null;
        mat4d_t transform = TransformationUtil.GetComposedTransform(syntaxPieceJsonObj);

        // When no direction resolves, the in-plane shift already applied to the preceding point is
        // carried over. Example: preceding (10,0,0), previous compensated (10,5,0), normal index 2
        // gives shift (0,5,0), so program (10,0,-3) becomes (10,5,-3). No shift exists yet at
        // start, and shifts shorter than 1e-9 are ignored.
        if (currTangent is not vec3d_t currDir) {
            if (isCompensationStart) return;
            vec3d_t shift = ZeroComponent(prevCompXyz - precedingXyz, planeNormalDir);
            if (shift.LengthSquare < 1e-18) return;
            vec3d_t shiftedXyz = programXyz + shift;
            SetMachineXyz(syntaxPieceJsonObj, shiftedXyz, transform);
            SetCompensatedXyz(motionObj, shiftedXyz);
            return;
        }

        // For the last segment before a boundary both directions are equal, so their cross product
        // is zero and the plain perpendicular offset below is used.
        vec3d_t nextDir = nextTangent.GetValueOrDefault(currDir);
        // The feedrate is used only by transient entries created for arcs.
        double feedrate = RapidMotionMath.ResolveFeedrateMmds(syntaxPieceJsonObj, syntaxPieceNode.Value, ncDiagnosticProgress);

        // At start the point is offset perpendicular to the next direction, so the tool lands on
        // the offset path of the following segment. No interference check or arc conversion
        // happens here.
        if (isCompensationStart) {
            vec3d_t startOffsetDir = CrossWithAxis(nextDir, planeNormalDir);
            vec3d_t startXyz = programXyz + startOffsetDir * radiusCompOffset;
            SetMachineXyz(syntaxPieceJsonObj, startXyz, transform);
            SetCompensatedXyz(motionObj, startXyz);
            return;
        }

        vec3d_t currOffsetDir = CrossWithAxis(currDir, planeNormalDir);
        vec3d_t nextOffsetDir = CrossWithAxis(nextDir, planeNormalDir);
        bool isArc = motionClass == StringTable.GetString441();
        vec3d_t? arcCenter = null;
        // An arc without a stored center stops the build with an exception instead of producing an
        // uncompensated arc.
        if (isArc) {
            arcCenter = SoftNcUtil.GetMachineStateVec3d(motionObj, StringTable.GetString449())
                ?? throw new InvalidOperationException(StringTable.CachedString3025());
        }

        // For unit directions this threshold means the sine of the turn angle exceeds 0.001, so
        // smaller turns are treated as collinear.
        if (currDir.GetCross(nextDir).LengthSquare > 1e-6) {
            vec3d_t currOffsetXyz = programXyz + currOffsetDir * radiusCompOffset;
            vec3d_t nextOffsetXyz = programXyz + nextOffsetDir * radiusCompOffset;
            // The corner is where the current offset line, through currOffsetXyz along currDir,
            // meets the next offset line, through nextOffsetXyz along -nextDir. Example:
            // directions (1,0,0) and (0,1,0) with offset points (10,2,0) and (8,0,0) give y=2 and
            // x=8, so the corner is (8,2,0).
            vec3d_t cornerXyz = GeomUtil.GetRayIntersection(currOffsetXyz, currDir, nextOffsetXyz, -nextDir);
            // An arc ends on its own offset point and a line then runs on to the corner. A
            // following arc must start at the next offset point, which is stored on that arc's
            // piece.
            vec3d_t? arcEndXyz = isArc ? currOffsetXyz : null;
            vec3d_t? nextArcStartXyz = nextInfo?.MotionClass == StringTable.GetString441() ? nextOffsetXyz : null;
            // For arcs the interference check uses the arc's own offset end, not the corner.
            ReportInterference(syntaxPieceNode, ncDiagnosticProgress, isArc, programXyz, precedingXyz, prevCompXyz, arcCenter,
                isArc ? currOffsetXyz : cornerXyz, planeNormalDir, toolOffset_mm, tnum.GetValueOrDefault());
            if (isArc && arcCenter is vec3d_t center) {
                ConvertToArcTransient(syntaxPieceJsonObj, motionObj, prevCompXyz, arcEndXyz, cornerXyz, center, radiusCompOffset, transform, feedrate);
            } else {
                SetMachineXyz(syntaxPieceJsonObj, cornerXyz, transform);
                SetCompensatedXyz(motionObj, cornerXyz);
            }
            if (nextArcStartXyz is vec3d_t nextArcStart) {
                // The next motion's piece consumes this value through TakePendingArcStart when it
                // is converted to a transient.
                StorePendingArcStart(nextInfo.Value.Node, nextArcStart, transform);
                return;
            }
        } else {
            // Collinear or last segment: the point is a plain perpendicular offset from the
            // program position.
            vec3d_t offsetXyz = programXyz + currOffsetDir * radiusCompOffset;
            ReportInterference(syntaxPieceNode, ncDiagnosticProgress, isArc, programXyz, precedingXyz, prevCompXyz, arcCenter,
                offsetXyz, planeNormalDir, toolOffset_mm, tnum.GetValueOrDefault());
            if (isArc && arcCenter is vec3d_t center) {
                // The arc begins at the last compensated point, so no line is inserted before it.
                vec3d_t arcBeginXyz = FindPreviousCompensatedXyz(syntaxPieceNode).GetValueOrDefault(prevCompXyz);
                ConvertToArcTransient(syntaxPieceJsonObj, motionObj, arcBeginXyz, null, offsetXyz, center, radiusCompOffset, transform, feedrate);
                return;
            }
            SetMachineXyz(syntaxPieceJsonObj, offsetXyz, transform);
            SetCompensatedXyz(motionObj, offsetXyz);
        }
    }

    /// <summary>
    /// Needs the previous piece to be polar as well, so the first polar piece keeps its
    /// uncompensated position. Begin and end come from offset positions held in the motion state,
    /// not from program XYZ.
    /// </summary>
    private static void ApplyPolarCompensation(LazyLinkedListNode<SyntaxPiece> syntaxPieceNode, JsonObject jsonObj, double radiusCompOffset) {
        JsonObject motionObj = jsonObj[StringTable.CachedText294()]?.AsObject();
        bool isArc = motionObj?[StringTable.CachedText295()]?.GetValue<string>() == StringTable.CachedString830();
        if (syntaxPieceNode.Previous?.Value.JsonObject[StringTable.GetString461()] == null)
            return;
        if (!MotionStateUtil.TryGetOffsetPositions(syntaxPieceNode, out vec3d_t beginXyz, out vec3d_t endXyz))
            return;

        vec3d_t? arcCenter = isArc ? SoftNcUtil.GetMachineStateVec3d(motionObj, StringTable.GetString449()) : null;
        if (isArc && !arcCenter.HasValue)
            return;
        bool ccw = motionObj?[StringTable.GetString450()]?.GetValue<bool>() ?? false;

        // A zero-length segment borrows the direction of the last resolvable earlier polar piece.
        vec3d_t? currDir = GetSegmentDirection(beginXyz, endXyz, isArc, arcCenter, ccw) ?? FindPreviousDirection(syntaxPieceNode);
        var nextInfo = FindNextPolarSegment(syntaxPieceNode, endXyz);
        vec3d_t? nextDir = nextInfo.HasValue ? GetNextPolarDirection(endXyz, nextInfo.Value) : null;
        // The piece is left untouched when neither its own, an earlier nor the next direction
        // resolves.
        if ((currDir ?? nextDir) is not vec3d_t startDir)
            return;
        vec3d_t endDir = nextDir.GetValueOrDefault(startDir);
        vec3d_t startOffsetDir = CrossWithAxis(startDir, PolarPlaneNormalDir);
        vec3d_t endOffsetDir = CrossWithAxis(endDir, PolarPlaneNormalDir);

        vec3d_t compXyz;
        vec3d_t? arcEndXyz = null;
        // Compensation start in polar mode uses the same rule as Build: offset perpendicular to
        // the next direction.
        if (IsPreviousCompOff(syntaxPieceNode)) {
            compXyz = endXyz + endOffsetDir * radiusCompOffset;
        } else if (startDir.GetCross(endDir).LengthSquare > 1e-6) {
            vec3d_t currOffsetXyz = endXyz + startOffsetDir * radiusCompOffset;
            vec3d_t nextOffsetXyz = endXyz + endOffsetDir * radiusCompOffset;
            compXyz = GeomUtil.GetRayIntersection(currOffsetXyz, startDir, nextOffsetXyz, -endDir);
            if (isArc)
                arcEndXyz = currOffsetXyz;
            // A following polar arc receives its start point under CachedString3026, which is read
            // and removed when that piece is processed.
            if (nextInfo?.IsArc ?? false)
                SoftNcUtil.SetVec3d(nextInfo.Value.Node.Value.JsonObject, StringTable.CachedString3026(), nextOffsetXyz);
        } else {
            compXyz = endXyz + startOffsetDir * radiusCompOffset;
        }
        // FindPreviousPolarXyz and IsCompensationStart both look for this stored polar point on
        // earlier pieces.
        SoftNcUtil.SetVec3d(jsonObj, StringTable.GetString574(), compXyz);

        var polarPair = MotionStateUtil.ParsePolarPair(jsonObj);
        vec3d_t prevPolarXyz = FindPreviousPolarXyz(syntaxPieceNode).GetValueOrDefault(beginXyz);
        double prevAngle_rad = MotionStateUtil.FindPreviousAngleRadians(syntaxPieceNode, polarPair.RotaryAxis).GetValueOrDefault();
        // X and Z of the result are linear values passed to ComposePoint, and Y is an angle in
        // radians. The conversion is seeded with the previous angle and the previous polar point.
        vec3d_t xcz = DrameLio.MechNcUtil.GetOrdinaryProgramXcz_rad(compXyz, prevAngle_rad, prevPolarXyz);
        // The axis kept by the polar pair takes its value from program XYZ. A missing or NaN value
        // becomes 0.
        double keepValue = SoftNcUtil.GetMachineStateVec3d(jsonObj, StringTable.GetString553()) is vec3d_t programXyz
            ? programXyz.At(polarPair.KeepIndex)
            : 0;
        if (double.IsNaN(keepValue))
            keepValue = 0;
        vec3d_t keepXyz = new vec3d_t(0, 0, 0);
        keepXyz[polarPair.KeepIndex] = keepValue;
        vec3d_t composedXyz = polarPair.ComposePoint(xcz.X, xcz.Z, keepXyz);
        mat4d_t transform = TransformationUtil.GetComposedTransform(jsonObj);
        SetMachineXyz(jsonObj, composedXyz, transform);
        // The rotary axis value is written in degrees and overrides the entry SetMachineXyz just
        // wrote.
        if (jsonObj[StringTable.GetString442()] is JsonObject machineObj)
            machineObj[polarPair.RotaryAxis] = Hi.Geom.MathUtil.ToDeg(xcz.Y);

        // Only arcs get begin, end, pending start and arc end points stored on their motion
        // object.
        if (!isArc)
            return;
        SoftNcUtil.SetVec3d(motionObj, StringTable.CachedString3000(), prevPolarXyz);
        SoftNcUtil.SetVec3d(motionObj, StringTable.CachedString2999(), compXyz);
        vec3d_t? pendingArcStart = SoftNcUtil.GetMachineStateVec3d(jsonObj, StringTable.CachedString3026());
        // Removed right after reading, so a pending start is used only once.
        jsonObj.Remove(StringTable.CachedString3026());
        if (pendingArcStart is vec3d_t arcStartXyz)
            SoftNcUtil.SetVec3d(motionObj, StringTable.CachedString3001(), arcStartXyz);
        if (arcEndXyz is vec3d_t arcEnd)
            SoftNcUtil.SetVec3d(motionObj, StringTable.CachedString3002(), arcEnd);
    }

    /// <summary>
    /// For an arc, the result is the tangent at the end point: (center - end) crossed with an axis
    /// vector whose sign follows ccw. For a line it is the normalized delta. The negated comparison
    /// also returns null when the length is NaN.
    /// </summary>
    private static vec3d_t? GetSegmentDirection(vec3d_t beginXyz, vec3d_t endXyz, bool isArc, vec3d_t? arcCenter, bool ccw) {
        if (isArc) {
            // Callers check for a center first, so this throw marks an arc that reached here
            // without one.
            if (arcCenter is not vec3d_t center)
                throw new InvalidOperationException(StringTable.CachedString3027());
            vec3d_t axis = new vec3d_t(2, ccw ? 1d : -1d, 0d, 0d);
            return (center - endXyz).GetCross(axis).GetNormalized();
        }
        vec3d_t delta = endXyz - beginXyz;
        if (!(delta.Length > 1e-9))
            return null;
        return delta.GetNormalized();
    }

    private static vec3d_t? GetNextPolarDirection(vec3d_t endXyz,
        (LazyLinkedListNode<SyntaxPiece> Node, vec3d_t Xyz, bool IsArc, vec3d_t? ArcCenter, bool Ccw) nextInfo) {
        // Same tangent formula as GetSegmentDirection, evaluated at endXyz, which is where the
        // next arc begins.
        if (nextInfo.IsArc) {
            if (nextInfo.ArcCenter is not vec3d_t center)
                throw new InvalidOperationException(StringTable.CachedString3028());
            vec3d_t axis = new vec3d_t(2, nextInfo.Ccw ? 1d : -1d, 0d, 0d);
            return (center - endXyz).GetCross(axis).GetNormalized();
        }
        vec3d_t delta = nextInfo.Xyz - endXyz;
        if (!(delta.Length > 1e-9))
            return null;
        return delta.GetNormalized();
    }

    private static (LazyLinkedListNode<SyntaxPiece> Node, vec3d_t Xyz, bool IsArc, vec3d_t? ArcCenter, bool Ccw)? FindNextPolarSegment(
        LazyLinkedListNode<SyntaxPiece> syntaxPieceNode, vec3d_t endXyz) {
        // Walks forward. It returns null at the first piece without the polar key or carrying the
        // cancel flag, and it skips pieces without motion. Any motion class other than the two
        // handled ends the search.
        for (var node = syntaxPieceNode.Next; node != null; node = node.Next) {
            JsonObject jsonObj = node.Value.JsonObject;
            if (jsonObj[StringTable.GetString461()] == null)
                return null;
            JsonObject nestedObj = SoftNcUtil.GetNestedObject(jsonObj);
            if (nestedObj != null && SoftNcUtil.HasFlagInArray(nestedObj, StringTable.CachedString859()))
                return null;
            JsonObject motionObj = jsonObj[StringTable.CachedText294()]?.AsObject();
            if (motionObj == null)
                continue;
            string motionClass = motionObj[StringTable.CachedText295()]?.GetValue<string>();
            if (MotionStateUtil.ReadVec3dState(jsonObj) is not vec3d_t stateXyz
                || MotionStateUtil.ReadOffsetVec3d(jsonObj) is not vec3d_t offsetXyz)
                return null;
            // The point is the state position plus the offset, matching what TryGetOffsetPositions
            // gives the current piece.
            vec3d_t xyz = stateXyz + offsetXyz;
            if (motionClass == StringTable.CachedString830()) {
                if (SoftNcUtil.GetMachineStateVec3d(motionObj, StringTable.GetString449()) is not vec3d_t center)
                    return null;
                bool ccw = motionObj[StringTable.GetString450()]?.GetValue<bool>() ?? false;
                return (node, xyz, true, center, ccw);
            }
            if (motionClass == StringTable.GetString458())
                return (node, xyz, false, null, false);
            return null;
        }
        return null;
    }

    private static vec3d_t? FindPreviousDirection(LazyLinkedListNode<SyntaxPiece> syntaxPieceNode) {
        var previousNode = syntaxPieceNode.Previous;
        if (previousNode == null)
            return null;
        // Walks back only through contiguous polar pieces and returns the first direction that
        // resolves. Arcs without a center are skipped.
        foreach (var node in previousNode.EnumerateBack()) {
            JsonObject jsonObj = node.Value.JsonObject;
            if (jsonObj[StringTable.GetString461()] == null)
                return null;
            JsonObject motionObj = jsonObj[StringTable.CachedText294()]?.AsObject();
            if (motionObj != null && MotionStateUtil.TryGetOffsetPositions(node, out vec3d_t beginXyz, out vec3d_t endXyz)) {
                bool isArc = motionObj[StringTable.CachedText295()]?.GetValue<string>() == StringTable.CachedString830();
                vec3d_t? arcCenter = isArc ? SoftNcUtil.GetMachineStateVec3d(motionObj, StringTable.GetString449()) : null;
                if (!isArc || arcCenter.HasValue) {
                    bool ccw = motionObj[StringTable.GetString450()]?.GetValue<bool>() ?? false;
                    vec3d_t? direction = GetSegmentDirection(beginXyz, endXyz, isArc, arcCenter, ccw);
                    if (direction.HasValue)
                        return direction;
                }
            }
        }
        return null;
    }

    private static vec3d_t? FindPreviousPolarXyz(LazyLinkedListNode<SyntaxPiece> syntaxPieceNode) {
        var previousNode = syntaxPieceNode.Previous;
        if (previousNode == null)
            return null;
        // Returns the nearest stored polar compensated point. It stops at a non-polar piece or at
        // one whose compensation state is absent or off.
        foreach (var node in previousNode.EnumerateBack()) {
            JsonObject jsonObj = node.Value.JsonObject;
            if (jsonObj[StringTable.GetString461()] == null)
                return null;
            if (SoftNcUtil.GetMachineStateVec3d(jsonObj, StringTable.GetString574()) is vec3d_t polarXyz)
                return polarXyz;
            string compDir = jsonObj[StringTable.GetString562()]?.AsObject()?[StringTable.GetString563()]?.GetValue<string>();
            if (compDir == null || compDir == StringTable.GetString564())
                return null;
        }
        return null;
    }

    /// <summary>
    /// Only for a polar piece that cancels compensation without its own motion or transient, after
    /// a compensated piece. The machine position goes back to the previous machine coordinate and
    /// the rotary axis to the previous angle in degrees.
    /// </summary>
    private static void RestoreResetEdgeMachineXyz(LazyLinkedListNode<SyntaxPiece> syntaxPieceNode, JsonObject jsonObj) {
        if (jsonObj[StringTable.GetString461()] == null)
            return;
        string motionClass = jsonObj[StringTable.CachedText294()]?.AsObject()?[StringTable.CachedText295()]?.GetValue<string>();
        if (motionClass == StringTable.GetString458() || motionClass == StringTable.CachedString830())
            return;
        if (jsonObj[StringTable.GetString453()] != null)
            return;
        string prevCompDir = syntaxPieceNode.Previous?.Value.JsonObject[StringTable.GetString562()]?.AsObject()?[StringTable.GetString563()]?.GetValue<string>();
        if (prevCompDir == null || prevCompDir == StringTable.GetString564())
            return;
        if (ProgramXyzUtil.FindPreviousMc(syntaxPieceNode) is vec3d_t prevMc)
            SoftNcUtil.SetVec3d(jsonObj, StringTable.GetString442(), prevMc);
        string rotaryAxis = MotionStateUtil.ParsePolarPair(jsonObj).RotaryAxis;
        double? prevAngle_rad = MotionStateUtil.FindPreviousAngleRadians(syntaxPieceNode, rotaryAxis);
        if (prevAngle_rad.HasValue && jsonObj[StringTable.GetString442()] is JsonObject machineObj)
            machineObj[rotaryAxis] = Hi.Geom.MathUtil.ToDeg(prevAngle_rad.Value);
    }

    /// <summary>
    /// The linear check compares the program vector (preceding to program) with the compensated
    /// vector (previous compensated to new). The arc check uses the program end, the compensated
    /// end and the center. The radius is the absolute offset, so the sign of the offset does not
    /// matter.
    /// </summary>
    private static void ReportInterference(LazyLinkedListNode<SyntaxPiece> syntaxPieceNode, NcDiagnosticProgress ncDiagnosticProgress,
        bool isArc, vec3d_t programXyz, vec3d_t precedingXyz, vec3d_t prevCompXyz, vec3d_t? arcCenter, vec3d_t compXyz,
        int planeNormalDir, double toolOffset_mm, int tnum) {
        if (ncDiagnosticProgress == null)
            return;
        double toolRadius_mm = Math.Abs(toolOffset_mm);
        string message;
        Dictionary<string, object> data;
        bool hasInterference;
        if (!isArc) {
            hasInterference = RadiusCompInterference.TryDescribeLinear(programXyz - precedingXyz, compXyz - prevCompXyz,
                planeNormalDir, toolRadius_mm, tnum, out message, out data);
        } else {
            if (arcCenter is not vec3d_t center)
                throw new InvalidOperationException(StringTable.CachedString3029());
            hasInterference = RadiusCompInterference.TryDescribeArc(programXyz, compXyz, center,
                planeNormalDir, toolRadius_mm, tnum, out message, out data);
        }
        if (hasInterference)
            ncDiagnosticProgress.ValidationWarning(syntaxPieceNode.Value, StringTable.CachedString3030(), message, data);
    }

    /// <summary>
    /// Reports only when the previous piece had compensation on and this piece is not a reset edge.
    /// The previous mode name is passed along for the message.
    /// </summary>
    private static void CheckPlaneChange(LazyLinkedListNode<SyntaxPiece> syntaxPieceNode, JsonObject jsonObj, NcDiagnosticProgress ncDiagnosticProgress) {
        if (ncDiagnosticProgress == null)
            return;
        JsonObject previousJsonObj = syntaxPieceNode.Previous?.Value.JsonObject;
        if (previousJsonObj == null)
            return;
        if (ProgramEndSyntax.IsResetEdge(syntaxPieceNode))
            return;
        JsonObject prevStateObj = previousJsonObj[StringTable.GetString562()]?.AsObject();
        string prevCompDir = prevStateObj?[StringTable.GetString563()]?.GetValue<string>();
        if (prevCompDir == null || prevCompDir == StringTable.GetString564())
            return;
        if (!RadiusCompPlaneChange.TryDescribe(GetPlaneName(previousJsonObj), GetPlaneName(jsonObj),
                prevStateObj[StringTable.GetString447()]?.GetValue<string>(), out var message, out var data))
            return;
        ncDiagnosticProgress.ValidationWarning(syntaxPieceNode.Value, StringTable.CachedString3031(), message, data);
    }

    private static string GetPlaneName(JsonObject jsonObj) {
        // Returns null when the piece carries no plane entry, and TryDescribe receives that null
        // as it is.
        return jsonObj[StringTable.CachedString3032()]?.AsObject()?[StringTable.GetString447()]?.GetValue<string>();
    }

    private static vec3d_t CrossWithAxis(vec3d_t direction, int axis) {
        return PlaneNormalUtil.CrossWithAxis(direction, axis);
    }

    private static vec3d_t? GetCurrentTangent(vec3d_t precedingXyz, vec3d_t programXyz, JsonObject motionObj, int planeNormalDir) {
        return PlaneNormalUtil.TryResolveSegmentNormal(motionObj, precedingXyz, programXyz, true, planeNormalDir);
    }

    private static vec3d_t ZeroComponent(vec3d_t vector, int axis) {
        return PlaneNormalUtil.ZeroComponent(vector, axis);
    }

    private static vec3d_t? GetNextTangent(vec3d_t programXyz,
        (vec3d_t Xyz, string MotionClass, JsonObject MotionObj, int PlaneNormalDir, LazyLinkedListNode<SyntaxPiece> Node) nextInfo) {
        return PlaneNormalUtil.TryResolveSegmentNormal(nextInfo.MotionObj, programXyz, nextInfo.Xyz, false, nextInfo.PlaneNormalDir);
    }

    /// <summary>
    /// Replaces the motion object with a transient holding up to three entries: an optional line to
    /// the pending start, the arc, and an optional line from the arc end to compXyz. Example: a
    /// corner arc with a pending start gives three entries. The machine position becomes compXyz,
    /// the final point.
    /// </summary>
    private static void ConvertToArcTransient(JsonObject jsonObj, JsonObject motionObj, vec3d_t arcBeginXyz, vec3d_t? arcEndXyz,
        vec3d_t compXyz, vec3d_t arcCenter, double radiusCompOffset, mat4d_t transform, double feedrate) {
        bool ccw = motionObj[StringTable.GetString450()]?.GetValue<bool>() ?? false;
        int turnCount = motionObj[StringTable.GetString451()]?.GetValue<int>() ?? 0;
        JsonArray entries = new JsonArray();
        vec3d_t? pendingArcStart = TakePendingArcStart(jsonObj);
        vec3d_t beginXyz = pendingArcStart.GetValueOrDefault(arcBeginXyz);
        vec3d_t endXyz = arcEndXyz.GetValueOrDefault(compXyz);
        if (pendingArcStart is vec3d_t pendingXyz)
            entries.Add(CreateLineEntry(pendingXyz, transform, feedrate));
        entries.Add(CreateArcEntry(beginXyz, endXyz, arcCenter, ccw, turnCount, transform, feedrate));
        if (arcEndXyz.HasValue)
            entries.Add(CreateLineEntry(compXyz, transform, feedrate));
        string modeName = jsonObj[StringTable.GetString520()]?.AsObject()?[StringTable.GetString447()]?.GetValue<string>();
        // Once the motion object is removed, FindPreviousCompensatedXyz reads the compensated
        // point of the last transient entry, and IsCompensationStart sees the transient key.
        jsonObj.Remove(StringTable.CachedText294());
        JsonObject transientObj = new JsonObject {
            [StringTable.GetString447()] = modeName,
            [StringTable.GetString552()] = entries
        };
        jsonObj[StringTable.GetString453()] = transientObj;
        SetMachineXyz(jsonObj, compXyz, transform);
    }

    private static JsonObject CreateLineEntry(vec3d_t xyz, mat4d_t transform, double feedrate) {
        JsonObject entry = new JsonObject();
        // The machine position is transformed, while the compensated XYZ stays in program
        // coordinates.
        SoftNcUtil.SetVec3d(entry, StringTable.GetString442(), xyz * transform);
        SoftNcUtil.SetVec3d(entry, StringTable.GetString444(), xyz);
        entry[StringTable.CachedText294()] = new JsonObject {
            [StringTable.CachedText295()] = StringTable.GetString459(),
            [StringTable.GetString555()] = feedrate
        };
        return entry;
    }

    private static JsonObject CreateArcEntry(vec3d_t beginXyz, vec3d_t endXyz, vec3d_t center, bool ccw, int turnCount, mat4d_t transform, double feedrate) {
        JsonObject entry = new JsonObject();
        SoftNcUtil.SetVec3d(entry, StringTable.GetString442(), endXyz * transform);
        SoftNcUtil.SetVec3d(entry, StringTable.GetString443(), beginXyz);
        SoftNcUtil.SetVec3d(entry, StringTable.GetString444(), endXyz);
        SoftNcUtil.SetVec3d(entry, StringTable.GetString449(), center);
        entry[StringTable.GetString450()] = ccw;
        entry[StringTable.GetString451()] = turnCount;
        entry[StringTable.CachedText294()] = new JsonObject {
            [StringTable.CachedText295()] = StringTable.GetString441(),
            [StringTable.GetString555()] = feedrate
        };
        return entry;
    }

    /// <summary>
    /// The transform argument is not applied. The point is stored untransformed on the target
    /// piece.
    /// </summary>
    private static void StorePendingArcStart(LazyLinkedListNode<SyntaxPiece> syntaxPieceNode, vec3d_t xyz, mat4d_t transform) {
        SoftNcUtil.SetVec3d(syntaxPieceNode.Value.JsonObject, StringTable.CachedString3033(), xyz);
    }

    private static vec3d_t? TakePendingArcStart(JsonObject jsonObj) {
        vec3d_t? xyz = SoftNcUtil.GetMachineStateVec3d(jsonObj, StringTable.CachedString3033());
        jsonObj.Remove(StringTable.CachedString3033());
        return xyz;
    }

    private static void SetMachineXyz(JsonObject jsonObj, vec3d_t xyz, mat4d_t transform) {
        // The row vector is multiplied on the left by the composed transform of the piece.
        SoftNcUtil.SetVec3d(jsonObj, StringTable.GetString442(), xyz * transform);
    }

    private static void SetCompensatedXyz(JsonObject motionObj, vec3d_t xyz) {
        SoftNcUtil.SetVec3d(motionObj, StringTable.GetString444(), xyz);
    }

    /// <summary>
    /// This object is what the next piece reads through GetPrevRadiusCompInfo, IsPreviousCompOff,
    /// IsCompensationStart and the boundary checks.
    /// </summary>
    private static void SetRadiusCompState(JsonObject jsonObj, string radiusCompDir, string radiusCompName, int tnum, double toolOffset_mm) {
        JsonObject stateObj = new JsonObject {
            [StringTable.GetString563()] = radiusCompDir,
            [StringTable.GetString447()] = radiusCompName,
            [StringTable.CachedString3034()] = tnum,
            [StringTable.CachedString3035()] = toolOffset_mm
        };
        jsonObj[StringTable.GetString562()] = stateObj;
    }

    /// <summary>
    /// The cancel state carries no offset entry, only direction, name and tool.
    /// </summary>
    private static void SetRadiusCompCancelState(JsonObject jsonObj, int tnum) {
        JsonObject stateObj = new JsonObject {
            [StringTable.GetString563()] = StringTable.GetString564(),
            [StringTable.GetString447()] = StringTable.CachedString859(),
            [StringTable.CachedString3034()] = tnum
        };
        jsonObj[StringTable.GetString562()] = stateObj;
    }

    /// <summary>
    /// A missing state counts as off, so a polar piece right after an unbuilt or uncompensated
    /// piece is treated as a start.
    /// </summary>
    private static bool IsPreviousCompOff(LazyLinkedListNode<SyntaxPiece> syntaxPieceNode) {
        JsonObject prevStateObj = syntaxPieceNode.Previous?.Value.JsonObject[StringTable.GetString562()]?.AsObject();
        if (prevStateObj == null)
            return true;
        string prevCompDir = prevStateObj[StringTable.GetString563()]?.GetValue<string>();
        return prevCompDir == null || prevCompDir == StringTable.GetString564();
    }

    /// <summary>
    /// Walks back and returns true when it reaches an off or missing state before any piece with
    /// compensated output. Output means a compensated motion XYZ, a transient or a polar point.
    /// Example: a cancel piece, then a mode piece with no motion, then this piece gives true.
    /// </summary>
    private static bool IsCompensationStart(LazyLinkedListNode<SyntaxPiece> syntaxPieceNode) {
        var previousNode = syntaxPieceNode.Previous;
        if (previousNode == null)
            return true;
        foreach (var node in previousNode.EnumerateBack()) {
            JsonObject jsonObj = node.Value.JsonObject;
            string compDir = jsonObj[StringTable.GetString562()]?.AsObject()?[StringTable.GetString563()]?.GetValue<string>();
            if (compDir == null || compDir == StringTable.GetString564())
                return true;
            if (jsonObj[StringTable.CachedText294()]?.AsObject()?[StringTable.GetString444()] != null
                || jsonObj[StringTable.GetString453()] != null
                || jsonObj[StringTable.GetString574()] != null)
                return false;
        }
        return true;
    }

    private static (string, int)? GetPrevRadiusCompInfo(LazyLinkedListNode<SyntaxPiece> syntaxPieceNode) {
        JsonObject prevStateObj = syntaxPieceNode.Previous?.Value.JsonObject[StringTable.GetString562()]?.AsObject();
        string prevName = prevStateObj?[StringTable.GetString447()]?.GetValue<string>();
        if (prevName == null)
            return null;
        // A missing tool number in the recorded state is read as 0.
        int prevTnum = prevStateObj[StringTable.CachedString3034()]?.GetValue<int>() ?? 0;
        return (prevName, prevTnum);
    }

    private static vec3d_t? FindPreviousCompensatedXyz(LazyLinkedListNode<SyntaxPiece> syntaxPieceNode) {
        var previousNode = syntaxPieceNode.Previous;
        if (previousNode == null)
            return null;
        // Stops at the first piece that has a state but no compensated motion or transient point.
        // Every piece Build has processed carries a state, so in practice only the nearest built
        // piece is examined.
        foreach (var node in previousNode.EnumerateBack()) {
            JsonObject motionObj = node.Value.JsonObject[StringTable.CachedText294()]?.AsObject();
            if (motionObj != null && SoftNcUtil.GetMachineStateVec3d(motionObj, StringTable.GetString444()) is vec3d_t compXyz)
                return compXyz;
            JsonArray transientEntries = (node.Value.JsonObject[StringTable.GetString453()] as JsonObject)?[StringTable.GetString552()] as JsonArray;
            if (transientEntries?.LastOrDefault() is JsonObject lastEntry
                && SoftNcUtil.GetMachineStateVec3d(lastEntry, StringTable.GetString444()) is vec3d_t transientXyz)
                return transientXyz;
            JsonObject stateObj = node.Value.JsonObject[StringTable.GetString562()]?.AsObject();
            if (stateObj != null)
                return null;
        }
        return null;
    }

    private static vec3d_t? GetPrecedingXyz(LazyLinkedListNode<SyntaxPiece> syntaxPieceNode) {
        return PlaneNormalUtil.TryFindPrecedingNormal(syntaxPieceNode);
    }

    private static (vec3d_t Xyz, string MotionClass, JsonObject MotionObj, int PlaneNormalDir, LazyLinkedListNode<SyntaxPiece> Node)? FindNextMotion(
        LazyLinkedListNode<SyntaxPiece> syntaxPieceNode) {
        // The motion check comes before the boundary check, so a piece that both moves and ends
        // compensation is still returned as the next motion. Either nested key stops the search
        // outright.
        for (var node = syntaxPieceNode.Next; node != null; node = node.Next) {
            JsonObject jsonObj = node.Value.JsonObject;
            JsonObject nestedObj = SoftNcUtil.GetNestedObject(jsonObj);
            if (nestedObj != null) {
                if (nestedObj[StringTable.CachedString3036()] != null || nestedObj[StringTable.GetString365()] != null)
                    return null;
            }
            JsonObject motionObj = jsonObj[StringTable.CachedText294()]?.AsObject();
            if (motionObj != null) {
                vec3d_t? programXyz = SoftNcUtil.GetMachineStateVec3d(jsonObj, StringTable.GetString553());
                string motionClass = motionObj[StringTable.CachedText295()]?.GetValue<string>();
                if (programXyz is vec3d_t xyz && motionClass != null)
                    return (xyz, motionClass, motionObj, PlaneSelectSyntax.GetPlaneNormalDir(jsonObj), node);
            }
            if (IsCompensationBoundary(jsonObj))
                return null;
        }
        return null;
    }

    /// <summary>
    /// A boundary is a cancel flag in the nested object, the CachedText204 key, or a state whose
    /// direction is missing or off.
    /// </summary>
    private static bool IsCompensationBoundary(JsonObject jsonObj) {
        JsonObject nestedObj = SoftNcUtil.GetNestedObject(jsonObj);
        if (nestedObj != null && SoftNcUtil.HasFlagInArray(nestedObj, StringTable.CachedString859()))
            return true;
        if (jsonObj[StringTable.CachedText204()] != null)
            return true;
        JsonObject stateObj = jsonObj[StringTable.GetString562()]?.AsObject();
        string compDir = stateObj?[StringTable.GetString563()]?.GetValue<string>();
        return stateObj != null && (compDir == null || compDir == StringTable.GetString564());
    }

    private static string GetRadiusCompName(JsonObject jsonObj) {
        if (jsonObj == null)
            return null;
        // Mode names are checked before the cancel flag, so a piece carrying both reports the
        // mode.
        foreach (string modeName in RadiusCompModeNames) {
            if (jsonObj[modeName] != null || SoftNcUtil.HasFlagInArray(jsonObj, modeName))
                return modeName;
        }
        if (SoftNcUtil.HasFlagInArray(jsonObj, StringTable.CachedString859()))
            return StringTable.CachedString859();
        return null;
    }

    private static int? GetTnum(JsonObject jsonObj) {
        if (jsonObj == null)
            return null;
        // A tool number inside a mode object wins over one at the top level of the nested object.
        foreach (string modeName in RadiusCompModeNames) {
            if (jsonObj[modeName] is JsonObject modeObj) {
                JsonNode tnumNode = modeObj[StringTable.CachedText327()];
                if (tnumNode != null)
                    return ParseInt(tnumNode);
            }
        }
        JsonNode node = jsonObj[StringTable.CachedText327()];
        if (node != null)
            return ParseInt(node);
        return null;
    }

    /// <summary>
    /// Accepts an integer value or a numeric string, so "07" gives 7. Anything else gives null, as
    /// if no tool number were present.
    /// </summary>
    private static int? ParseInt(JsonNode node) {
        if (node is JsonValue value) {
            if (value.TryGetValue<int>(out int intValue))
                return intValue;
            if (value.TryGetValue<string>(out string text) && int.TryParse(text, out int parsed))
                return parsed;
        }
        return null;
    }

    private static void RemoveRadiusCompSyntax(JsonObject jsonObj) {
        if (jsonObj == null)
            return;
        foreach (string modeName in RadiusCompModeNames) {
            jsonObj.Remove(modeName);
            SoftNcUtil.RemoveFlagFromArray(jsonObj, modeName);
        }
        // Tool numbers inside mode objects go with those objects, so only the top-level key is
        // removed here.
        jsonObj.Remove(StringTable.CachedText327());
        SoftNcUtil.RemoveFlagFromArray(jsonObj, StringTable.CachedString859());
    }
}
