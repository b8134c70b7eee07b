/*
 * Holds string constants whose values are exactly their member names via nameof, so a renamed
 * member changes its value. Some share their text with names elsewhere: Solid equals
 * TypeNames.Solid and Solid.XName, and Geom equals the element name Solid writes for its geometry.
 */
namespace Hi.NcMech.Holders
{
    /// <summary>Key and token names; each value is a placeholder naming its member.</summary>
    public static class PathKeys
    {
        public const string CutterMountAnchor = nameof(CutterMountAnchor);
        public const string Geom = nameof(Geom);
        public const string GeomAnchor = nameof(GeomAnchor);
        public const string GeomToCutterTransformer = nameof(GeomToCutterTransformer);
        public const string GeomToSpindleTransformer = nameof(GeomToSpindleTransformer);
        public const string GeomTransformer = nameof(GeomTransformer);
        public const string IsXGeoRoot = nameof(IsXGeoRoot);
        public const string ResourceDirectory = nameof(ResourceDirectory);
        public const string Solid = nameof(Solid);
        public const string SolidPolarResolution2d = nameof(SolidPolarResolution2d);
        public const string SpindleMountAnchor = nameof(SpindleMountAnchor);
        public const string Stl = nameof(Stl);
        public const string ToCutterTransformer = nameof(ToCutterTransformer);
        public const string ToSpindleTransformer = nameof(ToSpindleTransformer);
    }
}
