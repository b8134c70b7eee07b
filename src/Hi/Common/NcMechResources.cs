/*
 * Holds key and token names; the constants and the one method each give back their own member
 * name, so a value equals the text of its name.
 */
namespace Hi.Common
{
    /// <summary>Key and token names; each value is a placeholder naming its member.</summary>
    public static class NcMechResources
    {
        public const string Workpiece_v3_5_179_AnchorNameFixtureMount = nameof(Workpiece_v3_5_179_AnchorNameFixtureMount);
        public static string Workpiece_v3_6_175_ExternalAnchor(object a0, object a1, object a2) => nameof(Workpiece_v3_6_175_ExternalAnchor);
        public const string Workpiece_v3_6_176_CollidableNameWorkpiece = nameof(Workpiece_v3_6_176_CollidableNameWorkpiece);
        public const string WorkpieceEditorDisplayee_v3_18_1_Message1 = nameof(WorkpieceEditorDisplayee_v3_18_1_Message1);
    }
}
