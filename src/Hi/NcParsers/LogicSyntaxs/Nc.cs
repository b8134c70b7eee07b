namespace Hi.NcParsers.LogicSyntaxs
{
    /// <summary>Key and token names; each value is a placeholder naming its member, or refers to the key under which the value is also written or read.</summary>
    public static class Nc
    {
        public const string A = nameof(A);
        public const string B = nameof(B);
        public const string C = nameof(C);
        public const string CFor = nameof(CFor);
        public const string Forced = nameof(Forced);
        public const string Machine = nameof(Machine);
        public const string MachineState = nameof(MachineState);
        public static string Mc => App.Localization.StringTable.EN();
        public const string NCSyntaxName = nameof(NCSyntaxName);
        public const string Parameters = nameof(Parameters);
        public const string Parsing = nameof(Parsing);
        public const string PosParts = nameof(PosParts);
        public const string Speeds = nameof(Speeds);
        public const string Status = nameof(Status);
        public const string WordTurns = nameof(WordTurns);
        public const string X = nameof(X);
        public const string XmlNamespace = nameof(XmlNamespace);
        public const string Xyz = nameof(Xyz);
        public const string Y = nameof(Y);
        public const string Z = nameof(Z);
    }
}
