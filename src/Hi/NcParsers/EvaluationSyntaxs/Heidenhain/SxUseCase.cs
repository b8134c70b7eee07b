namespace Hi.NcParsers.EvaluationSyntaxs.Heidenhain
{
    /// <summary>Key and token names; each is the key or prefix HeidenhainQParameterReadingSyntax carries Q200-Q1999 under.</summary>
    public static class SxUseCase
    {
        public static string EvaluationsName => App.Localization.StringTable.GlobalVariablesKey();
        public static string EvaluationSyntaxsName => App.Localization.StringTable.CarriedSlotKey();
        public static string QVolatilePrefix => App.Localization.StringTable.CachedText332();
    }
}
