namespace Hi.CncBrands
{
    /// <summary>Controller brand names; each value is a placeholder naming its member.</summary>
    public static class OSpecific
    {
        public const string Fanuc = nameof(Fanuc);
        public const string Heidenhain = nameof(Heidenhain);
        public const string Mazak = nameof(Mazak);
        public const string Siemens = nameof(Siemens);
        public const string Syntec = nameof(Syntec);
    }
}
