namespace Hi.NcParsers.ParsingSyntaxs.Heidenhain
{
    /// <summary>Key and token names; each value is a placeholder naming its member.</summary>
    public static class CoordinateSetWord
    {
        public static class Constants
        {
            public const string IgnoreCoordinate = nameof(IgnoreCoordinate);
        }
    }
}
