/*
 * Holds the plough force, shear force and tool-tip moment vectors of one machining step, with one
 * entry per angular division of a spindle turn, and derives everything else from them. The summed
 * cutting forces feed several outputs: moment transfer to an observation height, per-division
 * rotation into the spindle rotation frame, stress ratios along the cutter beam, tip deflection,
 * and CSV text. The three lists are read and written in a fixed binary order and must have equal
 * length, because RotationDivisionNum comes from the plough list alone. Derived lists are rebuilt
 * on every call, so the internal helpers take a precomputed force list when they loop over many
 * heights.
 */
using Hi.Geom;
using NormeTo;
using Hi.MachiningSteps;
using Hi.Milling.MillingTools;
using System.ComponentModel.DataAnnotations;
using System.Runtime.CompilerServices;
using Hi.Physics;
using Hi.Common;
using Hi.Common.Collections;
using Microsoft.Extensions.Localization;
using Hi.Milling.Cutters;
using App.Localization;

namespace Hi.MillingForces;

public class MillingForceLuggage
{
    int stepIndex;
    List<vec3d_t> ploughForcesOnTr;
    List<vec3d_t> shearForcesOnTr;
    /// <summary>
    /// Moments on the tool about the tool tip, one per division; ComputeMoments derives moments
    /// about any other axial point from these plus the summed forces.
    /// </summary>
    List<vec3d_t> momentsToolAboutToolTipOnToolRunningCoordinate_Nm;
    /// <summary>
    /// Relative tolerance GetZone uses to decide whether two radii are equal.
    /// </summary>
    internal const double RelativeTolerance = 1E-09;

    /// <summary>
    /// The step index is the key and the caller supplies it, since DatabaseGenerated None stops the
    /// database from generating it.
    /// </summary>
    [Key]
    [System.ComponentModel.DataAnnotations.Schema.DatabaseGenerated(System.ComponentModel.DataAnnotations.Schema.DatabaseGeneratedOption.None)]
    public int StepIndex { get { return stepIndex; } set { stepIndex = value; } }
    public List<vec3d_t> PloughForcesOnTr { get { return ploughForcesOnTr; } internal set { ploughForcesOnTr = value; } }
    public List<vec3d_t> ShearForcesOnTr { get { return shearForcesOnTr; } internal set { shearForcesOnTr = value; } }
    public List<vec3d_t> MomentsToToolAboutToolTipOnToolRunningCoordinate_Nm { get { return momentsToolAboutToolTipOnToolRunningCoordinate_Nm; } internal set { momentsToolAboutToolTipOnToolRunningCoordinate_Nm = value; } }

    public MillingForceLuggage()
    {
    }

    /// <summary>
    /// Fills all three lists with rotationDivisionNum zero vectors, so every derived list keeps the
    /// usual length but holds only zeros; StepIndex stays 0.
    /// </summary>
    public static MillingForceLuggage NoCut(Int32 rotationDivisionNum)
    {
        MillingForceLuggage result = new()
        {
            ShearForcesOnTr = new List<vec3d_t>(rotationDivisionNum),
            PloughForcesOnTr = new List<vec3d_t>(rotationDivisionNum),
            MomentsToToolAboutToolTipOnToolRunningCoordinate_Nm = new List<vec3d_t>(rotationDivisionNum),
        };
        for (Int32 i = 0; i < rotationDivisionNum; i++)
        {
            result.ShearForcesOnTr.Add(vec3d_t.Zero);
            result.PloughForcesOnTr.Add(vec3d_t.Zero);
            result.MomentsToToolAboutToolTipOnToolRunningCoordinate_Nm.Add(vec3d_t.Zero);
        }
        return result;
    }

    /// <summary>
    /// Reads the layout WriteBin writes: the step index, one shared length, then that many shear,
    /// plough and moment vectors in that order; reading them in another order would swap the lists.
    /// </summary>
    public MillingForceLuggage(BinaryReader reader)
    {
        StepIndex = reader.ReadInt32();
        var len = reader.ReadInt32();
        ShearForcesOnTr = Enumerable.Range(0, len).Select(_ => new vec3d_t(reader)).ToList();
        PloughForcesOnTr = Enumerable.Range(0, len).Select(_ => new vec3d_t(reader)).ToList();
        MomentsToToolAboutToolTipOnToolRunningCoordinate_Nm = Enumerable.Range(0, len).Select(_ => new vec3d_t(reader)).ToList();
    }
    public void WriteBin(BinaryWriter writer)
    {
        writer.Write(StepIndex);
        // Only the shear count is written, and the reader uses it for all three lists, so the
        // lists must be the same length to read back correctly.
        writer.Write(ShearForcesOnTr.Count);
        ShearForcesOnTr.ForEach(d => d.WriteBin(writer));
        PloughForcesOnTr.ForEach(d => d.WriteBin(writer));
        MomentsToToolAboutToolTipOnToolRunningCoordinate_Nm.ForEach(d => d.WriteBin(writer));
    }

    /// <summary>
    /// Taken from the plough list, yet every per-division loop indexes the shear and moment lists
    /// with this same bound.
    /// </summary>
    public Int32 RotationDivisionNum { get { return PloughForcesOnTr.Count; } }

    /// <summary>
    /// Sum of plough and shear force per division. It is built as a new list on every read, so
    /// callers that need it repeatedly should keep a copy.
    /// </summary>
    public List<vec3d_t> CuttingForcesToToolOnToolRunningCoordinate_N
    {
        get
        {
            var result = new List<vec3d_t>(RotationDivisionNum);
            for (Int32 i = 0; i < RotationDivisionNum; i++)
            {
                result.Add(PloughForcesOnTr[i] + ShearForcesOnTr[i]);
            }
            return result;
        }
    }
    /// <summary>
    /// Rotates each summed force by the transform with its translation dropped, so the result is
    /// still the force on the tool.
    /// </summary>
    public List<vec3d_t> GetCuttingForcesToToolOnWorkpieceCoodinate_N(mat4d_t CdnTransformFromToolRunningZeroToWorkpieceGeom)
    {
        return new List<vec3d_t>(CuttingForcesToToolOnToolRunningCoordinate_N.Select(d => d.GetMulWithoutTrans(CdnTransformFromToolRunningZeroToWorkpieceGeom)));
    }

    /// <summary>
    /// Negating each rotated force turns the force on the tool into the equal and opposite force on
    /// the workpiece.
    /// </summary>
    public List<vec3d_t> GetCuttingForcesToWorkpieceOnProgramCoordinate_N(mat4d_t cdnTransformFromToolRunningToProgram)
    {
        return new List<vec3d_t>(CuttingForcesToToolOnToolRunningCoordinate_N.Select(d => -d.GetMulWithoutTrans(cdnTransformFromToolRunningToProgram)));
    }

    public List<vec3d_t> GetCuttingForcesToWorkpieceOnProgramCoordinate_N(MachineMotionStep machineStep)
    {
        return GetCuttingForcesToWorkpieceOnProgramCoordinate_N(machineStep.CdnTransformToolRunningToProgram);
    }

    public List<vec3d_t> GetMomentsOnToolRunningCoordinate_Nm(double observationHeightFromToolTip)
    {
        return GetMomentsOnToolRunningCoordinate_Nm(new vec3d_t(0.0, 0.0, observationHeightFromToolTip));
    }
    public List<vec3d_t> GetMomentsOnToolRunningCoordinate_Nm(vec3d_t observationPosFromToolTip)
    {
        return ComputeMoments(observationPosFromToolTip, CuttingForcesToToolOnToolRunningCoordinate_N);
    }

    /// <summary>
    /// Transfers each tip moment to the observation point as M_tip − p × F, scaled by 1e-3 to match
    /// the _mm heights and _Nm moments. Example: p = (0,0,10) and F = (100,0,0) give p × F =
    /// (0,1000,0), so (0,−1,0) is added to that division's moment. cuttingForces needs at least
    /// RotationDivisionNum entries.
    /// </summary>
    internal List<vec3d_t> ComputeMoments(vec3d_t observationPosFromToolTip, List<vec3d_t> cuttingForcesOnToolRunningCoordinate_N)
    {
        var result = new List<vec3d_t>(RotationDivisionNum);
        var cuttingForces = cuttingForcesOnToolRunningCoordinate_N;
        var momentsBase = MomentsToToolAboutToolTipOnToolRunningCoordinate_Nm;

        for (Int32 i = 0; i < RotationDivisionNum; i++)
        {
            var observationPosFromToolTipmMoment = -observationPosFromToolTip.GetCross(cuttingForces[i]) * 1e-3;
            var currentMoment = momentsBase[i] + observationPosFromToolTipmMoment;
            result.Add(currentMoment);
        }
        return result;
    }

    public List<vec3d_t> GetMomentsAboutAnchorOnToolRunningCoordinate_Nm(IMachiningTool millingTool, MillingToolPhysicsPack physicsPack = null)
    {
        return GetMomentsOnToolRunningCoordinate_Nm(GetObservationHeight(millingTool, physicsPack));
    }

    /// <summary>
    /// Uses the physics pack's height only when the pack belongs to this same tool. Otherwise it
    /// takes the MillingTool's own height, or NaN when the tool is not a MillingTool; a NaN height
    /// makes every component of the derived moments NaN.
    /// </summary>
    internal static Double GetObservationHeight(IMachiningTool millingTool, MillingToolPhysicsPack physicsPack = null)
    {
        if (physicsPack is not null && physicsPack.Tool == millingTool)
        {
            return physicsPack.ObservationHeightFromToolTip;
        }
        return (millingTool as MillingTool)?.ObservationHeightFromToolTip ?? Double.NaN;
    }

    /// <summary>
    /// Returns null for null input. Otherwise it rotates sample i by i·2π/n about the z axis, where
    /// n is the list's own count.
    /// </summary>
    List<vec3d_t> RotateToProgramCoordinate(List<vec3d_t> cuttingForcesToGeom)
    {
        if (cuttingForcesToGeom is null)
        {
            return null;
        }
        return ApplyRotations(cuttingForcesToGeom, CreateRotationSteps(cuttingForcesToGeom.Count));
    }

    /// <summary>
    /// Builds one z-axis rotation per division at angle i·Tau/n; for n = 4 the angles are 0, π/2, π
    /// and 3π/2.
    /// </summary>
    internal static mat4d_t[] CreateRotationSteps(Int32 rotationDivisionNum)
    {
        var angleDelta = Math.Tau / rotationDivisionNum;
        var matArray = new mat4d_t[rotationDivisionNum];
        for (Int32 i = 0; i < rotationDivisionNum; i++)
        {
            matArray[i] = new mat4d_t(new vec3d_t(0, 0, 1), i * angleDelta);
        }
        return matArray;
    }

    /// <summary>
    /// Pairs sample i with transform i, so cdnTransforms needs at least as many entries as the
    /// list.
    /// </summary>
    internal static List<vec3d_t> ApplyRotations(List<vec3d_t> cuttingForcesToGeom, mat4d_t[] cdnTransforms)
    {
        if (cuttingForcesToGeom is null)
        {
            return null;
        }
        return cuttingForcesToGeom.Select((f, i) => f * cdnTransforms[i]).ToList();
    }

    public List<vec3d_t> GetMomentsAboutToolTipOnSpindleRotationCoordinate_Nm()
    {
        return RotateToProgramCoordinate(MomentsToToolAboutToolTipOnToolRunningCoordinate_Nm);
    }

    /// <summary>
    /// Transfers the moments to the tool's observation height first, then rotates each division
    /// into the spindle rotation frame.
    /// </summary>
    public List<vec3d_t> GetMomentsToToolAboutObservationPointOnSpindleRotationCoordinate_Nm(IMachiningTool millingTool, MillingToolPhysicsPack physicsPack = null)
    {
        return RotateToProgramCoordinate(GetMomentsAboutAnchorOnToolRunningCoordinate_Nm(millingTool, physicsPack));
    }
    public List<vec3d_t> GetMomentsToToolAboutObservationPointOnSpindleRotationCoordinate_Nm(double observationHeightFromToolTip)
    {
        return RotateToProgramCoordinate(GetMomentsOnToolRunningCoordinate_Nm(observationHeightFromToolTip));
    }

    /// <summary>
    /// For vector m and radius r, returns (|m.xy| + |m|) · 2 · 1000 · yungModulus / (π · r⁴).
    /// Example: m = (3,4,0) gives |m.xy| = |m| = 5, so the numerator is 10 · 2000 · yungModulus.
    /// ComputeStressReport passes a moment, the point radius and the effective radius, then divides
    /// the result by the stress limit.
    /// </summary>
    static double CalculateBottomStress(vec3d_t tipForce, double radiusOfCylinder, double yungModulus)
    {
        var r20 = tipForce.XY.LengthSquare;
        var resultInTesianPa = (Math.Sqrt(r20) + Math.Sqrt(r20 + tipForce.Z.Square())) * 2 * 1000 * yungModulus / (Math.PI * MathUtil.Pow4(radiusOfCylinder));
        return resultInTesianPa;
    }

    /// <summary>
    /// Returns the larger of the point's radius and the inner radius. The inner radius is read at
    /// the same index when heights match, otherwise it is the largest inner radius at that Z. A
    /// null inner profile gives NaN, which never compares greater, so the point's own radius is
    /// returned.
    /// </summary>
    internal static double GetEffectiveRadius(IReadOnlyList<PairZr> profile, Int32 profileIndex, List<PairZr> innerProfile, bool hasMatchingProfiles)
    {
        var point = profile[profileIndex];
        var innerRadius = innerProfile is null
            ? Double.NaN
            : hasMatchingProfiles
            ? innerProfile[profileIndex].R
            : PairZrUtil.GetMaxRByZ(innerProfile, point.Z);

        return innerRadius > point.R ? innerRadius : point.R;
    }

    /// <summary>
    /// True only when both lists have the same count and exactly equal Z at every index, which lets
    /// GetEffectiveRadius read radii by index; a null second list gives false.
    /// </summary>
    internal static bool HaveSameHeights(IReadOnlyList<PairZr> profile, IReadOnlyList<PairZr> innerProfile)
    {
        if (innerProfile is null || innerProfile.Count != profile.Count)
        {
            return false;
        }

        for (Int32 i = 0; i < profile.Count; i++)
        {
            if (innerProfile[i].Z != profile[i].Z)
            {
                return false;
            }
        }

        return true;
    }

    public double GetStressRatio(IMachiningTool millingTool)
    {
        return GetStressRatio(millingTool, Double.NaN);
    }

    [Obsolete("Renamed to GetStressRatio.")]
    public double GetYieldingStressRatio(IMachiningTool millingTool)
        => GetStressRatio(millingTool);

    [Obsolete("Renamed to GetStressRatio.")]
    public double GetYieldingStressRatio(IMachiningTool millingTool, double cuttingForceHeightFromToolTip_mm)
        => GetStressRatio(millingTool, cuttingForceHeightFromToolTip_mm);

    public StressReport GetStressReport(IMachiningTool millingTool)
    {
        return GetStressReport(millingTool, Double.NaN);
    }

    public double GetStressRatio(IMachiningTool millingTool, double cuttingForceHeightFromToolTip_mm)
    {
        return GetStressReport(millingTool, cuttingForceHeightFromToolTip_mm).Ratio;
    }

    public StressReport GetStressReport(IMachiningTool millingTool, double cuttingForceHeightFromToolTip_mm)
    {
        return ComputeStressReport(millingTool, CuttingForcesToToolOnToolRunningCoordinate_N, cuttingForceHeightFromToolTip_mm);
    }

    /// <summary>
    /// Scans candidate points along the cutter beam and reports the largest stress ratio with its
    /// height and zone, plus the lowest height whose ratio exceeds 1. It returns NotEvaluated
    /// unless the tool is a MillingTool with a MillingCutter, a beam material and a stress limit
    /// above zero; a NaN limit fails that test too. The force list is passed in so it is summed
    /// only once.
    /// </summary>
    internal StressReport ComputeStressReport(IMachiningTool millingTool, List<vec3d_t> cuttingForcesToolOnToolRunningCoordinate_N, double cuttingForceHeightFromToolTip_mm)
    {
        if ((millingTool as MillingTool)?.Cutter is not MillingCutter cutter)
        {
            return StressReport.NotEvaluated;
        }

        var beamMaterial = cutter.BeamMaterial;
        if (beamMaterial is null)
        {
            return StressReport.NotEvaluated;
        }

        var stressLimit_MPa = beamMaterial.StressLimit_MPa;
        if (!(stressLimit_MPa > 0))
        {
            return StressReport.NotEvaluated;
        }

        var shaperProfile = ((IGetZrList)cutter.ShaperProfile)?.GetZrList();
        // A missing inner profile becomes an empty list, so only frusta points are checked.
        var innerProfile = ((IGetZrList)cutter.InnerBeamProfile)?.GetZrList() ?? [];
        var exposedHeight_mm = cutter.ExposedHeight_mm;
        var frusta = cutter.GetZrListUpToHeight(exposedHeight_mm) ?? [];
        // Matching is decided before trimming. When the profiles match, both are trimmed to the
        // same exposed height, so their indices stay aligned.
        var hasMatchingProfiles = HaveSameHeights(innerProfile, shaperProfile);
        if (exposedHeight_mm > 0)
        {
            innerProfile = MillingCutter.GetZrListUpToHeight(innerProfile, exposedHeight_mm);
            if (hasMatchingProfiles)
            {
                shaperProfile = MillingCutter.GetZrListUpToHeight(shaperProfile, exposedHeight_mm);
            }
        }

        var maxRatio = Double.NaN;
        var maxRatioHeight_mm = Double.NaN;
        var yieldingHeight_mm = Double.NaN;
        var maxRatioZone = CutterBeamZone.None;
        var yieldingZone = CutterBeamZone.None;
        // Inner-profile points come first and are tagged Flute; frusta points follow, and each
        // takes its zone from its neighbouring radii.
        var pointCount = innerProfile.Count + frusta.Count;
        for (Int32 pointIndex = 0; pointIndex < pointCount; pointIndex++)
        {
            var isInnerProfilePoint = pointIndex < innerProfile.Count;
            var point = isInnerProfilePoint ? innerProfile[pointIndex] : frusta[pointIndex - innerProfile.Count];
            var effectiveRadius = isInnerProfilePoint
                ? GetEffectiveRadius(innerProfile, pointIndex, shaperProfile, hasMatchingProfiles)
                : point.R;
            // Skips points whose radius is above their height, whose radius is not positive, or
            // whose height is below the force height. A NaN force height skips no point by that
            // last test, because comparisons with NaN are false.
            if (point.R > point.Z || point.R <= 0 || point.Z < cuttingForceHeightFromToolTip_mm)
            {
                continue;
            }

            // Moments are taken about the point's height, and Distinct drops repeated vectors so
            // identical divisions are evaluated once.
            var loads = ComputeMoments(new vec3d_t(0, 0, point.Z), cuttingForcesToolOnToolRunningCoordinate_N).Distinct();
            var maxPointRatio = Double.NaN;
            foreach (var moment in loads)
            {
                var ratio = CalculateBottomStress(moment, point.R, effectiveRadius) / stressLimit_MPa;
                if (Double.IsNaN(maxPointRatio) || ratio > maxPointRatio)
                {
                    maxPointRatio = ratio;
                }
            }
            // NaN here means no ratio was computed or every ratio was NaN, and the point is left
            // out of the report.
            if (Double.IsNaN(maxPointRatio))
            {
                continue;
            }
            var zone = isInnerProfilePoint ? CutterBeamZone.Flute : GetBeamZone(frusta, pointIndex - innerProfile.Count);
            if (Double.IsNaN(maxRatio) || maxPointRatio > maxRatio)
            {
                maxRatio = maxPointRatio;
                maxRatioHeight_mm = point.Z;
                maxRatioZone = zone;
            }
            // Keeps the lowest Z whose ratio exceeds 1; with no such point, the yielding height
            // stays NaN and the zone stays None.
            if (maxPointRatio > 1 && (Double.IsNaN(yieldingHeight_mm) || point.Z < yieldingHeight_mm))
            {
                yieldingHeight_mm = point.Z;
                yieldingZone = zone;
            }
        }
        // If no point was evaluated, the maximum ratio and its height are NaN and the zone is
        // None.
        return new StressReport(maxRatio, maxRatioHeight_mm, maxRatioZone, yieldingHeight_mm, yieldingZone);
    }

    /// <summary>
    /// Classifies a point by its segment to the previous point if that point is lower, otherwise to
    /// the next point if that point is higher; a point with neither neighbour counts as Cylinder.
    /// </summary>
    internal static CutterBeamZone GetBeamZone(IReadOnlyList<PairZr> profile, Int32 pointIndex)
    {
        var point = profile[pointIndex];
        if (pointIndex > 0 && profile[pointIndex - 1].Z < point.Z)
        {
            return GetZone(profile[pointIndex - 1], point);
        }
        if (pointIndex + 1 < profile.Count && profile[pointIndex + 1].Z > point.Z)
        {
            return GetZone(point, profile[pointIndex + 1]);
        }
        return CutterBeamZone.Cylinder;
    }

    /// <summary>
    /// Radii equal within the relative tolerance give Cylinder, otherwise Taper. For radii 3 and
    /// 3.000000001 the gap of 1e-9 is within 1e-9 × 3.000000001, so the result is Cylinder; two
    /// zero radii also count as equal.
    /// </summary>
    static CutterBeamZone GetZone(PairZr lowerPoint, PairZr upperPoint)
    {
        static bool IsSameRealNumber(double a, double b)
        {
            return Math.Abs(a - b) <= RelativeTolerance * Math.Max(Math.Abs(a), Math.Abs(b));
        }

        return IsSameRealNumber(lowerPoint.R, upperPoint.R) ? CutterBeamZone.Cylinder : CutterBeamZone.Taper;
    }

    /// <summary>
    /// Concatenates a StringTable header, then each summed force followed by a StringTable
    /// separator.
    /// </summary>
    public string ToCuttingForcesString()
    {
        var cuttingForcesToTool = CuttingForcesToToolOnToolRunningCoordinate_N;

        var fileContent = StringTable.CachedString1148();
        for (Int32 i = 0; i < RotationDivisionNum; i++)
        {
            var ForceOnce = cuttingForcesToTool[i];
            fileContent = fileContent + ForceOnce.ToString() + StringTable.CachedString1149();
        }
        return fileContent;
    }

    /// <summary>
    /// Time per division is the cycle period split over RotationDivisionNum, divided again by
    /// forceSpeedRatio only when that ratio is positive, finite and not 1. Example: 0.01 s over 100
    /// divisions gives 1e-4 s, and a ratio of 2 gives 5e-5 s. A ratio of 0, a negative ratio, NaN
    /// or infinity leaves 1e-4 s.
    /// </summary>
    double GetAngleLength(MachineMotionStep machineStep, double forceSpeedRatio)
    {
        var cyclePeriod_sec = machineStep.CyclePeriod_s;
        var cyclePeriodDelayed_sec = cyclePeriod_sec / RotationDivisionNum;
        if (forceSpeedRatio == 1
            || !(forceSpeedRatio > 0)
            || !Double.IsFinite(forceSpeedRatio))
        {
            return cyclePeriodDelayed_sec;
        }
        else
        {
            return cyclePeriodDelayed_sec / forceSpeedRatio;
        }
    }

    /// <summary>
    /// Uses the invariant culture so decimal marks do not follow the machine's locale. Each row is
    /// time, x, y and z joined by the StringTable separator and ends with a newline.
    /// </summary>
    static string FormatCsvRow(double time, vec3d_t f, string timeFormat, string valueFormat)
    {
        var culture = System.Globalization.CultureInfo.InvariantCulture;
        var separator = StringTable.CachedText135();
        return time.ToString(timeFormat, culture)
            + separator + f.x.ToString(valueFormat, culture)
            + separator + f.y.ToString(valueFormat, culture)
            + separator + f.z.ToString(valueFormat, culture)
            + Environment.NewLine;
    }

    /// <summary>
    /// Row i is stamped at i times the per-division time. Aggregate has no seed, so an empty force
    /// list throws InvalidOperationException.
    /// </summary>
    public string GetForceToWorkpieceOnProgramCoordinateCsvString(MachineMotionStep machineStep, double forceSpeedRatio = 1)
    {
        var fileContent = StringTable.CachedString1150() + Environment.NewLine;
        var angleLenghPerIndex = GetAngleLength(machineStep, forceSpeedRatio);
        var forceOnGeom = GetCuttingForcesToWorkpieceOnProgramCoordinate_N(machineStep);
        return fileContent + forceOnGeom.Select((f, i) => FormatCsvRow(i * angleLenghPerIndex, f, StringTable.CachedString2598(), StringTable.CachedString2478())).Aggregate((d, e) => d + e);
    }
    /// <summary>
    /// Same layout as the workpiece CSV, but with the summed forces on the tool, neither rotated
    /// nor negated.
    /// </summary>
    public string GetForceToToolOnToolRunningCoordinateCsvString(MachineMotionStep machineStep, double forceSpeedRatio = 1)
    {
        var fileContent = StringTable.CachedString1150() + Environment.NewLine;
        var angleLenghPerIndex = GetAngleLength(machineStep, forceSpeedRatio);
        var force = CuttingForcesToToolOnToolRunningCoordinate_N;
        return fileContent + force.Select((f, i) => FormatCsvRow(i * angleLenghPerIndex, f, StringTable.CachedString2598(), StringTable.CachedString2478())).Aggregate((d, e) => d + e);
    }
    /// <summary>
    /// Moments use the tool's own observation height with no physics pack and are rotated per
    /// division; if the moment list is null, a StringTable text follows the header instead.
    /// </summary>
    public string GetMomentsToToolOnSpindleRotationZeroCsvString(IMachiningTool machiningTool, MachineMotionStep machineStep, MillingForceBrief brief, double forceSpeedRatio = 1)
    {
        var fileContent = StringTable.CachedString1151() + Environment.NewLine;
        var angleLenghPerIndex = GetAngleLength(machineStep, forceSpeedRatio);
        var moment = GetMomentsToToolAboutObservationPointOnSpindleRotationCoordinate_Nm(machiningTool);
        return fileContent + (moment?.Select((f, i) => FormatCsvRow(i * angleLenghPerIndex, f, StringTable.CachedString1568(), StringTable.CachedText104())).Aggregate((d, e) => d + e) ?? StringTable.CachedText17());
    }

    #region TipDeflection

    public List<vec3d_t> GetTipDeflectionOnToolRunningCoordinateList_mm(IMachiningTool millingTool, MillingToolPhysicsPack physicsPack = null)
    {
        return GetTipDeflectionOnToolRunningCoordinateList_mm(millingTool, physicsPack, Double.NaN);
    }
    public List<vec3d_t> GetTipDeflectionOnToolRunningCoordinateList_mm(IMachiningTool millingTool, MillingToolPhysicsPack physicsPack, double cuttingForceHeightFromToolTip_mm)
    {
        if (millingTool is null)
        {
            return null;
        }
        var cuttingForceOnTool = CuttingForcesToToolOnToolRunningCoordinate_N;
        return GetTipDeflectionList(millingTool, physicsPack, cuttingForceOnTool, cuttingForceHeightFromToolTip_mm);
    }

    /// <summary>
    /// Gets a compliance object from MillingForceUtil for this tool and force height, then maps
    /// each division's force through its GetMulEach; a null tool gives null.
    /// </summary>
    internal List<vec3d_t> GetTipDeflectionList(IMachiningTool millingTool, MillingToolPhysicsPack physicsPack, List<vec3d_t> cuttingForceOnTool, double cuttingForceHeightFromToolTip_mm)
    {
        if (millingTool is null)
        {
            return null;
        }
        var abcdAndHeight = MillingForceUtil.GetCutterBeamCompliance_mm_per_N(millingTool, physicsPack, cuttingForceHeightFromToolTip_mm);
        return cuttingForceOnTool.Select(d => abcdAndHeight.GetMulEach(d)).ToList();
    }

    #endregion TipDeflection

}
