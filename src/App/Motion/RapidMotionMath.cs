/*
 * Computes timing, distances, feedrates and arc contours for NC motion segments whose parsed state
 * is held as JSON on a linked list of syntax pieces. The rapid duration methods take the slowest
 * single axis, with rates read from an optional config or fallback defaults. Distance methods
 * treat the Point components as linear millimetres and the Normal components as rotary angles in
 * radians, converted to degrees. The feedrate readers, position builders and spiral-contour
 * factory all read the current node's JSON. The segment-start and unresolved-warning checks walk
 * backwards through earlier nodes until one holds the decisive motion data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using App.Localization;
using Hi.Common.Collections;
using Hi.Geom;
using DrameLio.Acts;
using Hi.NcParsers;
using Hi.NcParsers.Dependencys;
using Hi.NcParsers.Syntaxs;
using Hi.NcParsers.LogicSyntaxs;

namespace App.Motion;

/// <summary>
/// Motion helpers for rapid-move durations, feedrates and spiral contours of NC segments.
/// </summary>
internal static class RapidMotionMath
{
    /// <summary>
    /// Indexed by the loop counter 0..2 in the duration methods, so the order must match the X, Y,
    /// Z component order of vec3d_t.At.
    /// </summary>
    internal static readonly string[] LinearAxisNames = [StringTable.CachedText152(), StringTable.CachedText153(), StringTable.CachedText154()];
    /// <summary>
    /// Indexed 0..2 against the Normal components in RapidDuration, so the order must match the
    /// rotary components stored in Normal.
    /// </summary>
    internal static readonly string[] RotaryAxisNames = [StringTable.CachedText155(), StringTable.CachedText156(), StringTable.CachedText157()];

    /// <summary>
    /// 计算分轴快速移动耗时 (mm)：逐轴耗时取最大者，符合各轴被视为独立处理的判定。
    /// </summary>
    internal static TimeSpan LinearRapidDuration(vec3d_t from_mm, vec3d_t to_mm, IRapidFeedrateConfig? feedrateConfig)
    {
        // Starting at zero means that no movement, or movement only on axes with NaN deltas or
        // non-positive rates, yields a zero duration. Example: if X needs 2 s and Z needs 0.5 s,
        // the result is 2 s.
        TimeSpan max = TimeSpan.Zero;
        for (int i = 0; i < 3; i++)
        {
            double delta = System.Math.Abs(to_mm.At(i) - from_mm.At(i));
            // A NaN delta means that the axis is undefined on one side, so it takes no part in the
            // result instead of poisoning the maximum.
            if (double.IsNaN(delta) || delta == 0)
            {
                continue;
            }
            double rateMmDs = MathUtil.Convert_mmdmin_To_mmds(
                feedrateConfig?.GetLinearAxisRapidRate_mmdmin(LinearAxisNames[i]) ?? ControllerParameterTableBase.DefaultLinearRapidRate_mmdmin);
            // A configured rate of zero or less would divide to infinity or a negative time, so
            // that axis is ignored.
            if (rateMmDs <= 0)
            {
                continue;
            }
            TimeSpan axisTime = TimeSpan.FromSeconds(delta / rateMmDs);
            if (axisTime > max)
            {
                max = axisTime;
            }
        }
        return max;
    }

    /// <summary>
    /// 计算分轴快速移动耗时（含角轴角度差）：平动轴逐轴耗时与角轴逐轴耗时均取最大者。
    /// 角轴读 RotaryAxisRapidRate，单位 deg/min。
    /// </summary>
    internal static TimeSpan RapidDuration(dvec3d_t from, dvec3d_t to, IRapidFeedrateConfig? feedrateConfig)
    {
        // Same linear pass as LinearRapidDuration, followed by a rotary pass; both share one
        // running maximum.
        TimeSpan max = TimeSpan.Zero;
        for (int i = 0; i < 3; i++)
        {
            double delta = System.Math.Abs(to.Point.At(i) - from.Point.At(i));
            if (double.IsNaN(delta) || delta == 0)
            {
                continue;
            }
            double rateMmDs = MathUtil.Convert_mmdmin_To_mmds(
                feedrateConfig?.GetLinearAxisRapidRate_mmdmin(LinearAxisNames[i]) ?? ControllerParameterTableBase.DefaultLinearRapidRate_mmdmin);
            if (rateMmDs <= 0)
            {
                continue;
            }
            TimeSpan axisTime = TimeSpan.FromSeconds(delta / rateMmDs);
            if (axisTime > max)
            {
                max = axisTime;
            }
        }
        for (int i = 0; i < 3; i++)
        {
            // Normal components hold rotary angles in radians here. They are converted to degrees
            // because the rotary rate is per degree.
            double deltaRad = System.Math.Abs(to.Normal.At(i) - from.Normal.At(i));
            if (double.IsNaN(deltaRad) || deltaRad == 0)
            {
                continue;
            }
            double deltaDeg = MathUtil.ToDeg(deltaRad);
            // Divides by 60 to turn a per-minute rate into a per-second rate. Example: 90° at 3600
            // deg/min becomes 90 / 60 = 1.5 s.
            double rateDegDs = (feedrateConfig?.GetRotaryAxisRapidRate_degdmin(RotaryAxisNames[i]) ?? ControllerParameterTableBase.DefaultRotaryRapidRate_degdmin) / 60.0;
            if (rateDegDs <= 0)
            {
                continue;
            }
            TimeSpan axisTime = TimeSpan.FromSeconds(deltaDeg / rateDegDs);
            if (axisTime > max)
            {
                max = axisTime;
            }
        }
        return max;
    }

    /// <summary>
    /// 计算两处机床位置之间的欧氏距离 (mm)。
    /// </summary>
    internal static double LinearDistance(vec3d_t from_mm, vec3d_t to_mm)
    {
        // NaN components are dropped from the sum, so a partly undefined position measures only
        // its known axes. Example: dx=3, dy=4, dz=NaN gives 5.
        double sum = 0;
        for (int i = 0; i < 3; i++)
        {
            double delta = to_mm.At(i) - from_mm.At(i);
            if (!double.IsNaN(delta))
            {
                sum += delta * delta;
            }
        }
        return System.Math.Sqrt(sum);
    }

    /// <summary>
    /// 计算两处 McXyzabc 之间的欧氏行程：平动轴用 mm，角轴按 deg。
    /// </summary>
    internal static double CombinedDistance(dvec3d_t from, dvec3d_t to)
    {
        // Linear millimetres and rotary degrees are squared into one sum. Example: dx=3, dy=4 and
        // a rotary change of π/2 rad (90°) give sqrt(9+16+8100) ≈ 90.14.
        double sum = 0;
        for (int i = 0; i < 3; i++)
        {
            double delta = to.Point.At(i) - from.Point.At(i);
            if (!double.IsNaN(delta))
            {
                sum += delta * delta;
            }
        }
        for (int i = 0; i < 3; i++)
        {
            double deltaRad = to.Normal.At(i) - from.Normal.At(i);
            if (!double.IsNaN(deltaRad))
            {
                double deltaDeg = MathUtil.ToDeg(deltaRad);
                sum += deltaDeg * deltaDeg;
            }
        }
        return System.Math.Sqrt(sum);
    }

    /// <summary>
    /// 本行任一角轴与上一处 MC 不同（或上一处无值）即视为显式给出轴角。
    /// previous 缺该轴值时改读前一节点的 MC。
    /// </summary>
    internal static bool NormalChanged(dvec3d_t ownOnlyMc, dvec3d_t? previous, LazyLinkedListNode<SyntaxPiece> node)
    {
        // The previous node's MC is read at most once. It is read lazily, only when some axis
        // needs a fallback, and prevResolved records that the read happened even if it returned
        // null.
        dvec3d_t? resolvedPrev = null;
        bool prevResolved = false;
        for (int i = 0; i < 3; i++)
        {
            double own = ownOnlyMc.Normal.At(i);
            // Axes that this line does not set are skipped. If every own angle is NaN, the method
            // returns false.
            if (double.IsNaN(own))
            {
                continue;
            }
            double prev = double.IsNaN(previous?.Normal.At(i) ?? double.NaN)
                ? double.NaN
                : previous!.Value.Normal.At(i);
            if (double.IsNaN(prev))
            {
                if (!prevResolved)
                {
                    prevResolved = true;
                    resolvedPrev = node.Previous is not null
                        ? ProgramXyzUtil.ReadMcXyzabc(node.Previous.Value.JsonObject)
                        : (dvec3d_t?)null;
                }
                prev = double.IsNaN(resolvedPrev?.Normal.At(i) ?? double.NaN)
                    ? double.NaN
                    : resolvedPrev!.Value.Normal.At(i);
            }
            // A missing previous value counts as a change. Otherwise a difference above 1e-9 rad
            // counts, which absorbs floating-point noise.
            if (double.IsNaN(prev) || System.Math.Abs(own - prev) > 1e-9)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// 合并程序原位姿数据和初始位姿数据：初始位姿的数据项为 NaN 时以程序位姿填充。
    /// </summary>
    internal static dvec3d_t FillNaNComponents(dvec3d_t? programPos, dvec3d_t initialPos)
    {
        // With no program position, initialPos is returned as is, NaN components included.
        if (programPos is not { } pp)
        {
            return initialPos;
        }
        // Each of the six components is chosen separately. Example: an initial point (NaN, 5, NaN)
        // with a program point (1, 2, 3) gives (1, 5, 3).
        return new dvec3d_t(
            double.IsNaN(initialPos.Point.X) ? pp.Point.X : initialPos.Point.X,
            double.IsNaN(initialPos.Point.Y) ? pp.Point.Y : initialPos.Point.Y,
            double.IsNaN(initialPos.Point.Z) ? pp.Point.Z : initialPos.Point.Z,
            double.IsNaN(initialPos.Normal.X) ? pp.Normal.X : initialPos.Normal.X,
            double.IsNaN(initialPos.Normal.Y) ? pp.Normal.Y : initialPos.Normal.Y,
            double.IsNaN(initialPos.Normal.Z) ? pp.Normal.Z : initialPos.Normal.Z);
    }

    /// <summary>
    /// Returns null when the sub-object is absent or when GetParsedDouble finds no value. Any
    /// diagnostics go to dp against sc.
    /// </summary>
    internal static double? ReadParsedRate(JsonObject jsonObject, ISentenceCarrier sc, NcDiagnosticProgress? dp)
    {
        JsonObject? fsd = jsonObject[StringTable.CachedText218()]?.AsObject();
        return SoftNcUtil.GetParsedDouble(fsd, StringTable.Eo(), sc, dp);
    }

    /// <summary>
    /// Returns 0 when the feed sub-object is missing. A missing parsed value is also treated as 0.
    /// </summary>
    internal static double ResolveFeedrateMmds(JsonObject jsonObject, ISentenceCarrier sc, NcDiagnosticProgress? dp)
    {
        JsonObject? mfd = jsonObject[StringTable.CachedText217()]?.AsObject();
        if (mfd is not { } mfdO)
        {
            return 0;
        }
        double mfdVal = SoftNcUtil.GetParsedDouble(mfdO, StringTable.EP(), sc, dp) ?? 0;
        // In this mode the feed value is scaled by a per-minute rate read from the other
        // sub-object and divided by 60. Example: 0.1 with a rate of 1200 gives 0.1 × 20 = 2. A
        // missing or non-positive rate gives 0.
        if (mfdO[StringTable.Ep()]?.GetValue<string>() == StringTable.EQ())
        {
            double? momentSpeed = RapidMotionMath.ReadParsedRate(jsonObject, sc, dp);
            if (momentSpeed is not { } m || m <= 0)
            {
                return 0;
            }
            return mfdVal * (m / 60);
        }
        // Otherwise the value is a per-minute feed and MathUtil converts it to the per-second
        // unit.
        return MathUtil.Convert_mmdmin_To_mmds(mfdVal);
    }

    /// <summary>
    /// Mirrors ResolveFeedrateMmds but reads machine-state values through GetMachineStateDouble and
    /// reports no diagnostics. The backward scans below rely on it.
    /// </summary>
    internal static double ReadMachineFeedrateMmds(JsonObject jsonObject)
    {
        JsonObject? mfd = jsonObject[StringTable.CachedText217()]?.AsObject();
        if (mfd is not { } mfdO)
        {
            return 0;
        }
        double mfdVal = SoftNcUtil.GetMachineStateDouble(mfdO, StringTable.EP()) ?? 0;
        if (mfdO[StringTable.Ep()]?.GetValue<string>() == StringTable.EQ())
        {
            double? momentSpeed = SoftNcUtil.GetMachineStateDouble(jsonObject[StringTable.CachedText218()]?.AsObject(), StringTable.Eo());
            if (momentSpeed is not { } m || m <= 0)
            {
                return 0;
            }
            return mfdVal * (m / 60);
        }
        return MathUtil.Convert_mmdmin_To_mmds(mfdVal);
    }

    internal static DrameLio.Acts.ProgramPosToMcMap BuildProgramPosition(LazyLinkedListNode<SyntaxPiece> nodeAt, IMachineAxisConfig? machineAxisConfig = null, vec3d_t? actualStartMc = default)
    {
        // The transform comes from the node's own JSON. Only the position part can be overridden
        // by actualStartMc.
        mat4d_t composedTransform = TransformationUtil.GetComposedTransform(nodeAt.Value.JsonObject);
        vec3d_t libPos = ResolveLibraryPosition(nodeAt, machineAxisConfig);
        // Each non-NaN component of actualStartMc replaces the resolved position. NaN components
        // keep the value from ResolveLibraryPosition.
        if (actualStartMc is { } ac)
        {
            libPos = new vec3d_t(
                double.IsNaN(ac.X) ? libPos.X : ac.X,
                double.IsNaN(ac.Y) ? libPos.Y : ac.Y,
                double.IsNaN(ac.Z) ? libPos.Z : ac.Z);
        }
        return new DrameLio.Acts.ProgramPosToMcMap(composedTransform, libPos);
    }

    private static vec3d_t ResolveLibraryPosition(LazyLinkedListNode<SyntaxPiece> nodeAt, IMachineAxisConfig? machineAxisConfig)
    {
        // Takes the three Normal components of the node's MC reading, not its Point.
        dvec3d_t? selfMc = ProgramXyzUtil.ReadMcXyzabc(nodeAt.Value.JsonObject);
        double x = selfMc?.Normal.X ?? double.NaN;
        double y = selfMc?.Normal.Y ?? double.NaN;
        double z = selfMc?.Normal.Z ?? double.NaN;
        // Only components still NaN are taken from the nearest earlier MC found by
        // FindPreviousMcXyzabc. Components that remain unresolved become 0.
        if (double.IsNaN(x) || double.IsNaN(y) || double.IsNaN(z))
        {
            dvec3d_t? previous = ProgramXyzUtil.FindPreviousMcXyzabc(nodeAt, machineAxisConfig);
            if (previous is { } p)
            {
                if (double.IsNaN(x))
                {
                    x = p.Normal.X;
                }
                if (double.IsNaN(y))
                {
                    y = p.Normal.Y;
                }
                if (double.IsNaN(z))
                {
                    z = p.Normal.Z;
                }
            }
        }
        return new vec3d_t(
            double.IsNaN(x) ? 0 : x,
            double.IsNaN(y) ? 0 : y,
            double.IsNaN(z) ? 0 : z);
    }

    internal static ActMcXyzSpiralContour? CreateSpiralContour(JsonObject jsonObject, vec3d_t startMc, vec3d_t endMc_eq, double feedrate_mmds, LazyLinkedListNode<SyntaxPiece> nodeAt, IMachineAxisConfig? machineAxisConfig, ISentenceCarrier sc, NcDiagnosticProgress? dp, vec3d_t? actualStartMc = default)
    {
        // Without a center vector no contour can be built, so null is returned before any warning.
        if (SoftNcUtil.GetVec3d(jsonObject, StringTable.Eq(), sc, dp) is not { } center)
        {
            return null;
        }
        int planeDir = PlaneSelectSyntax.GetPlaneNormalDir(nodeAt.Value.JsonObject);
        bool isCounterClockWise = jsonObject[StringTable.ER()]?.GetValue<bool>() ?? false;
        int helicalOrder = jsonObject[StringTable.Er()]?.GetValue<int>() ?? 0;
        // The plane direction and a ±1 sign for counter-clockwise versus clockwise are passed
        // together into GetDerivative and the contour constructor.
        var planeNormalLocal = new vec3d_t(planeDir, isCounterClockWise ? 1 : -1, 0, 0);
        // Only the radius range and approximate curve length are used. The radii feed the closure
        // check and the length sets the duration.
        ActMcXyzSpiralContour.GetDerivative(startMc, endMc_eq, center, planeNormalLocal, helicalOrder, out _, out double radiusMin, out double radiusMax, out _, out _, out double approxCurveLength_mm);

        // 径向闭合校验：不成立时发出校验警告。
        vec3d_t lineDir_mm = endMc_eq - startMc;
        // The closure check runs before the feedrate test. A warning can therefore be emitted even
        // when the method then returns null for zero feed or zero length.
        if (ArcRadialClosure.TryDescribe(radiusMin, radiusMax, approxCurveLength_mm, lineDir_mm.Length, out string radialClosureKey, out Dictionary<string, object?>? radialClosurePH))
        {
            dp?.ValidationWarning(sc, StringTable.ES(), radialClosureKey, radialClosurePH);
        }

        if (feedrate_mmds <= 0 || approxCurveLength_mm <= 0)
        {
            return null;
        }
        // Example: a 30 mm curve at 10 mm/s lasts 3 s. Guarding against non-finite values catches
        // overflow from a very small feedrate.
        double tTimeSec = approxCurveLength_mm / feedrate_mmds;
        if (!double.IsFinite(tTimeSec) || tTimeSec <= 0)
        {
            return null;
        }
        TimeSpan duration = TimeSpan.FromSeconds(tTimeSec);
        DrameLio.Acts.ProgramPosToMcMap programPosToMcMap = BuildProgramPosition(nodeAt, machineAxisConfig, actualStartMc);
        return new ActMcXyzSpiralContour(startMc, endMc_eq, center, planeNormalLocal, helicalOrder, duration, programPosToMcMap);
    }

    internal static bool IsStartOfSegment(LazyLinkedListNode<SyntaxPiece> nodeAt, double feedrateConfig_mmds)
    {
        LazyLinkedListNode<SyntaxPiece>? previous = nodeAt.Previous;
        // A node with no predecessor always starts a segment.
        if (previous is null) return true;
        // Walks backwards, skipping pieces without the motion sub-object. The first piece that has
        // one decides the result, unless an earlier-checked marker key ends the walk first.
        foreach (LazyLinkedListNode<SyntaxPiece> pieceNode in previous.EnumerateBack())
        {
            JsonObject pieceJson = pieceNode.Value.JsonObject;
            if (pieceJson[StringTable.Es()] is not null)
            {
                return true;
            }
            JsonObject? previousMcd = pieceJson[StringTable.CachedText294()]?.AsObject();
            if (previousMcd is not { } mcd)
            {
                continue;
            }
            if (mcd[StringTable.ET()]?.GetValue<bool>() ?? false)
            {
                return true;
            }
            string? previousAct = mcd[StringTable.CachedText295()]?.GetValue<string>();
            if (previousAct == StringTable.Et())
            {
                return true;
            }
            // Uses exact double equality. Any difference between that piece's machine feedrate and
            // the given feedrate starts a new segment.
            return !(ReadMachineFeedrateMmds(pieceJson) == feedrateConfig_mmds);
        }
        return true;
    }

    internal static void WarnIfUnresolved(LazyLinkedListNode<SyntaxPiece> nodeAt, string actPrevEnd, List<INcDependency> deps, NcDiagnosticProgress dp)
    {
        // Warns unless the backward walk finds an earlier piece with real motion and no positive
        // machine feedrate.
        if (!ShouldWarnUnresolved(nodeAt, deps))
        {
            return;
        }
        dp.ValidationWarningFmt(nodeAt.Value, StringTable.EU(), FormattableStringFactory.Create(StringTable.Eu(), actPrevEnd), null);
    }

    private static bool ShouldWarnUnresolved(LazyLinkedListNode<SyntaxPiece> nodeAt, List<INcDependency> deps)
    {
        LazyLinkedListNode<SyntaxPiece>? previous = nodeAt.Previous;
        if (previous is null) return true;
        // Unlike IsStartOfSegment, this walk continues past pieces whose action produced no
        // motion. It stops only at a marker key, the flag or action that forces a start, a
        // positive feedrate, or a moving action.
        foreach (LazyLinkedListNode<SyntaxPiece> pieceNode in previous.EnumerateBack())
        {
            JsonObject pieceJson = pieceNode.Value.JsonObject;
            if (pieceJson[StringTable.Es()] is not null)
            {
                return true;
            }
            JsonObject? previousMcd = pieceJson[StringTable.CachedText294()]?.AsObject();
            if (previousMcd is not { } mcd)
            {
                continue;
            }
            if (mcd[StringTable.ET()]?.GetValue<bool>() ?? false)
            {
                return true;
            }
            string? previousAct = mcd[StringTable.CachedText295()]?.GetValue<string>();
            if (previousAct == StringTable.Et())
            {
                return true;
            }
            // A positive feedrate on the earlier piece means the motion is resolved and a warning
            // is due.
            if (ReadMachineFeedrateMmds(pieceJson) > 0)
            {
                return true;
            }
            // 这里找到上一次确切的动作段后，判定动作段为有移动的情况
            if (ActHasMotion(pieceNode, previousAct!, deps))
            {
                return false;
            }
        }
        // Reaching the start of the list without a decision also warns.
        return true;
    }

    private static bool ActHasMotion(LazyLinkedListNode<SyntaxPiece> previousPiece, string action, List<INcDependency> deps)
    {
        if (action == StringTable.EV())
        {
            // When offset positions cannot be read, this action counts as having no motion.
            if (!MotionStateUtil.TryGetOffsetPositions(previousPiece, out vec3d_t prev, out vec3d_t end))
            {
                return false;
            }
            return (end - prev).Length > 0;
        }
        else if (action == StringTable.Ev())
        {
            // For this action, the presence of that key means the piece counts as having no
            // motion, whatever its MC position.
            if (previousPiece.Value.JsonObject[StringTable.Ew()] is not null)
            {
                return false;
            }
            return McPositionChanged(previousPiece, deps);
        }
        else if (action == StringTable.EW())
        {
            return McPositionChanged(previousPiece, deps);
        }
        else
        {
            // Any other action is treated as moving.
            return true;
        }
    }

    private static bool McPositionChanged(LazyLinkedListNode<SyntaxPiece> previousPiece, List<INcDependency> deps)
    {
        // A piece without its own MC reading is treated as stationary.
        if (ProgramXyzUtil.ReadMcXyzabc(previousPiece.Value.JsonObject) is not { } pmc)
        {
            return false;
        }
        IMachineAxisConfig? mac = deps?.OfType<IMachineAxisConfig>().FirstOrDefault();
        dvec3d_t? prev = ProgramXyzUtil.FindPreviousMcXyzabc(previousPiece, mac);
        if (prev is null)
        {
            // When no earlier MC exists, the configured home position is used with zero rotary
            // angles. With neither of them, the result is false.
            if (deps?.OfType<IHomeMcConfig>().FirstOrDefault()?.HomeMcXyz is { } home)
            {
                prev = new dvec3d_t(home, vec3d_t.Zero);
            }
        }
        return prev is { } pvv && HasPositionChange(pvv, pmc);
    }

    internal static bool HasPositionChange(dvec3d_t prev, dvec3d_t pmc)
    {
        // Linear axes use an exact non-zero test, while rotary axes use the 1e-9 rad tolerance
        // that NormalChanged also uses. NaN deltas are ignored in both.
        for (int i = 0; i < 3; i++)
        {
            double delta = pmc.Point.At(i) - prev.Point.At(i);
            if (!double.IsNaN(delta) && delta != 0)
            {
                return true;
            }
        }
        for (int i = 0; i < 3; i++)
        {
            double deltaRad = pmc.Normal.At(i) - prev.Normal.At(i);
            if (!double.IsNaN(deltaRad) && System.Math.Abs(deltaRad) > 1e-9)
            {
                return true;
            }
        }
        return false;
    }
}
