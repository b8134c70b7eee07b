namespace Hi.NcParsers.LogicSyntaxs.Siemens
{
    /// <summary>Key and token names; each value is a placeholder naming its member.</summary>
    public static class ArcImcValueFlags
    {
        public const string CAO_ = nameof(CAO_);
        public const string R360_ = nameof(R360_);
        public const string R360X_ = nameof(R360X_);
        public const string R360Y_ = nameof(R360Y_);
        public const string R360Z_ = nameof(R360Z_);
    }
}
