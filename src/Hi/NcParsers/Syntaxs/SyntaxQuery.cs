using App.Localization;

namespace Hi.NcParsers.Syntaxs;

/// <summary>
/// Keys under which the motion syntaxes write a compound motion (App.Motion.MotionJsonBuilder) and its steps; the
/// readers' keys refer to the writer's. Keys no syntax writes are placeholders naming their slot.
/// </summary>
public static class SyntaxQuery
{
    public static readonly string[] KCompoundMotionKeys = [StringTable.MotionArgsKey()];

    public static class CompoundMotionSyntaxQuery
    {
        public static readonly string[] KeysFlat = [StringTable.MotionKey(), StringTable.MotionNameKey()];
    }

    /// <summary>Interpolation kind, feed, and the centre, start and end points of a spiral step.</summary>
    public static class CircularMotionSyntaxQuery
    {
        public static readonly string[] KeysFlat = [StringTable.CachedText295(), StringTable.FeedKey(),
            StringTable.GetString449(), StringTable.GetString443(), StringTable.GetString444()];
    }

    /// <summary>Interpolation kind key, point interpolation, spiral interpolation.</summary>
    public static class TargetCoordinateSyntaxQuery
    {
        public static readonly string[] KeysFlat = [StringTable.CachedText295(), StringTable.PointInterpolationName(),
            StringTable.GetString441()];
    }
}
