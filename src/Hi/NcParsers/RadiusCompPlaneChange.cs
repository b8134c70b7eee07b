using System.Collections.Generic;

namespace Hi.NcParsers;

/// <summary>
/// Diagnostic for a plane change taken while cutter compensation is active —
/// <c>PS0037 CAN NOT CHANGE PLANE IN CRC</c> on Fanuc. The simulation continues.
/// </summary>
public static class RadiusCompPlaneChange
{
    public const string DiagnosticId = "RadiusComp--PlaneChangeInRegion";

    private const string PlaneChangeText =
        "Plane selection changed while cutter radius compensation was active (see detail). A Fanuc control stops here with "
        + "PS0037 CAN NOT CHANGE PLANE IN CRC: the compensation plane may only be selected in G40 mode, and a G40 that shares its block "
        + "with a plane code alarms the same way. "
        + "The simulation continues, but it cannot follow the change — the corner between this block and the previous one is built "
        + "from one running axis per plane, so the path across the change mixes the two. Cancel compensation with G40 before selecting "
        + "the new plane, then start a fresh G41/G42 region on it.";

    /// <summary>
    /// Describes a change from <paramref name="fromPlane"/> to <paramref name="toPlane"/>;
    /// returns false when either plane is missing or both are the same.
    /// </summary>
    public static bool TryDescribe(
        string fromPlane,
        string toPlane,
        string compensationTerm,
        out string text,
        out Dictionary<string, object> detail)
    {
        text = null;
        detail = null;

        if (string.IsNullOrEmpty(fromPlane) || string.IsNullOrEmpty(toPlane))
        {
            return false; // initialization, not a change
        }

        if (fromPlane == toPlane)
        {
            return false; // a re-selection is not a change
        }

        text = PlaneChangeText;
        detail = new Dictionary<string, object>
        {
            ["fromPlane"] = fromPlane,
            ["toPlane"] = toPlane,
            ["compensationTerm"] = compensationTerm,
        };

        return true;
    }
}
