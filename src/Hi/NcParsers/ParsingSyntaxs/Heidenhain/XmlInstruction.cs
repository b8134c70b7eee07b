namespace Hi.NcParsers.ParsingSyntaxs.Heidenhain
{
    /// <summary>Key and token names; each value is a placeholder naming its member.</summary>
    public static class XmlInstruction
    {
        public const string Degree = nameof(Degree);
        public const string DrillingToolName = nameof(DrillingToolName);
        public static string InputText => App.Localization.StringTable.CachedText307();
        public const string MillingToolName = nameof(MillingToolName);
        public const string TurningToolName = nameof(TurningToolName);
    }
}
