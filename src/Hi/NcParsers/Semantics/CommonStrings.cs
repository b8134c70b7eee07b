using App.Localization;

namespace Hi.NcParsers.Semantics
{
    /// <summary>Key and token names; each value is a placeholder naming its key, joined to the keys the syntaxes write.</summary>
    public static class CommonStrings
    {
        public static string Get(object a0) => a0 switch
        {
            "NcParsers.Semantics.McArcMotion.PropMotion" => StringTable.CachedText294(),
            "NcParsers.Semantics.McArcMotion.PropKind" => StringTable.CachedText295(),
            "NcParsers.Semantics.McArcMotion.KindValue" => StringTable.CircularInterpolationName(),
            "NcParsers.Semantics.McArcMotion.PropEnd" => StringTable.EN(),
            _ => a0?.ToString(),
        };
    }
}
