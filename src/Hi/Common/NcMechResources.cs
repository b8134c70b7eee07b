namespace Hi.Common;

/// <summary>
/// Resource strings of machine parts; name-derived placeholders.
/// </summary>
public static class NcMechResources
{
    public static string Workpiece_v3_5_179_AnchorNameFixtureMount => nameof(Workpiece_v3_5_179_AnchorNameFixtureMount);
    public static string Workpiece_v3_6_176_CollidableNameWorkpiece => nameof(Workpiece_v3_6_176_CollidableNameWorkpiece);
    public static string WorkpieceEditorDisplayee_v3_18_1_Message1 => nameof(WorkpieceEditorDisplayee_v3_18_1_Message1);
    public static string Workpiece_v3_6_175_ExternalAnchor(string anchorName, string asmbName, string anchorRole)
        => $"{nameof(Workpiece_v3_6_175_ExternalAnchor)} {anchorName} {asmbName} {anchorRole}";
}
