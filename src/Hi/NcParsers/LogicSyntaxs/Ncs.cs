namespace Hi.NcParsers.LogicSyntaxs
{
    /// <summary>Key and token names; each value is a placeholder naming its member.</summary>
    public static class Ncs
    {
        public static class StatusValue
        {
            public static string Target => App.Localization.StringTable.PointInterpolationName();
        }
    }
}
