using System.Collections.Generic;
using Hi.Geom;

namespace Hi.NcParsers;

/// <summary>
/// Diagnostic for a cutter radius compensation block whose compensated path runs against
/// the programmed direction, so the tool would overcut. A Fanuc control stops there with
/// <c>PS0041 INTERFERENCE IN CUTTER COMPENSATION</c>; the simulation continues.
/// </summary>
public static class RadiusCompInterference
{
    public const string DiagnosticId = "RadiusComp--Interference";

    /// <summary>
    /// How far, in mm, the compensated arc end may run against the programmed one before it
    /// counts as interference.
    /// </summary>
    public const double ArcTolerance_mm = 0.001;

    private const string ArcInterferenceText =
        "Cutter compensation interference: the offset radius is larger than this inner arc's radius, so the compensated arc runs "
        + "on the far side of its centre, against the programmed direction, and the tool would overcut (see detail). A Fanuc control "
        + "stops here with PS0041 INTERFERENCE IN CUTTER COMPENSATION; the simulation continues on the swapped-side path. "
        + "If the program is a tool-centre path (wear compensation), the radius offset row (the D row on ISO controls, the tool "
        + "row on Heidenhain) must hold the wear only, not the tool radius.";

    private const string LinearInterferenceText =
        "Cutter compensation interference: the compensated path runs against the programmed direction on this block (an inner "
        + "step smaller than the offset radius), and the tool would overcut (see detail). A Fanuc control stops here with "
        + "PS0041 INTERFERENCE IN CUTTER COMPENSATION; the simulation continues on the reversed path. "
        + "If the program is a tool-centre path (wear compensation), the radius offset row (the D row on ISO controls, the tool "
        + "row on Heidenhain) must hold the wear only, not the tool radius.";

    /// <summary>
    /// Zeroes the plane-normal coordinate of a copy of the vector.
    /// </summary>
    private static vec3d_t FlattenedOntoPlane(vec3d_t d, int planeNormalDir)
    {
        return new vec3d_t(d)
        {
            [planeNormalDir] = 0
        };
    }

    /// <summary>
    /// Reports interference when the compensated arc end, seen from the centre, points against
    /// the programmed arc end by more than <see cref="ArcTolerance_mm"/>.
    /// Both ends are projected onto the plane of the arc first.
    /// </summary>
    public static bool TryDescribeArc(
        vec3d_t programEnd,
        vec3d_t compensatedEnd,
        vec3d_t center,
        int planeNormalDir,
        double offsetRadius_mm,
        int offsetId,
        out string text,
        out Dictionary<string, object> detail)
    {
        text = null;
        detail = null;

        var programOffset = FlattenedOntoPlane(programEnd - center, planeNormalDir);   // arc end, relative
        var compensatedOffset = FlattenedOntoPlane(compensatedEnd - center, planeNormalDir);
        var dot = compensatedOffset.Dot(programOffset);
        var programLength = programOffset.Length;

        // An end on the centre has no direction.
        if (programLength < 1e-7)
        {
            return false;
        }

        dot /= programLength;

        if (dot >= -ArcTolerance_mm)
        {
            return false;
        }

        text = ArcInterferenceText;
        detail = new Dictionary<string, object>
        {
            ["offsetRadius_mm"] = offsetRadius_mm,
            ["programChordLength"] = programLength,
            ["dot"] = dot,
            ["offsetId"] = offsetId,
        };

        return true;
    }

    /// <summary>
    /// The same condition, evaluated on the programmed displacement and the compensated one.
    /// </summary>
    public static bool TryDescribeLinear(
        vec3d_t programDisplacement,
        vec3d_t compensatedDisplacement,
        int planeNormalDir,
        double offsetRadius_mm,
        int offsetId,
        out string text,
        out Dictionary<string, object> detail)
    {
        text = null;
        detail = null;

        var programDisplacement1 = FlattenedOntoPlane(programDisplacement, planeNormalDir);
        var compensatedDisplacement1 = FlattenedOntoPlane(compensatedDisplacement, planeNormalDir);
        var compensatedLength = compensatedDisplacement1.Length;

        if (compensatedLength <= 1e-6)
        {
            return false;
        }

        var dot = compensatedDisplacement1.Dot(programDisplacement1);

        if (dot >= 0)
        {
            return false;
        }

        text = LinearInterferenceText;
        detail = new Dictionary<string, object>
        {
            ["offsetRadius_mm"] = offsetRadius_mm,
            ["movementChordLength"] = programDisplacement1.Length,
            ["radiusCutterCompensatedChordLength"] = compensatedLength,
            ["offsetId"] = offsetId,
        };

        return true;
    }
}
