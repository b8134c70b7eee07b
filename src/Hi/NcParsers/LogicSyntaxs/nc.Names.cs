/*
 * Holds warning and situation names as string constants equal to their identifiers through nameof.
 */
namespace Hi.NcParsers.LogicSyntaxs
{
    /// <summary>Key and token names; each value is a placeholder naming its member.</summary>
    public static class nc
    {
        public const string CircularWarnings = nameof(CircularWarnings);
        /// <summary>
        /// The underscore separating group and case is kept, so the whole identifier is one key.
        /// </summary>
        public const string CircularWarnings_SemicircularRadiusMismatch = nameof(CircularWarnings_SemicircularRadiusMismatch);
        public const string OccupiedPlaneSelect = nameof(OccupiedPlaneSelect);
        public const string situ = nameof(situ);
        public const string WarningsInOperateSolo_ToolMismatch = nameof(WarningsInOperateSolo_ToolMismatch);
        public const string WarningsInTickOrientation_ToolMismatch = nameof(WarningsInTickOrientation_ToolMismatch);
        public const string WarningsInToolOffset_NotFound = nameof(WarningsInToolOffset_NotFound);
    }
}
