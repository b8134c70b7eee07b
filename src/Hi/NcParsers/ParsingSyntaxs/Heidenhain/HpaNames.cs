namespace Hi.NcParsers.ParsingSyntaxs.Heidenhain
{
    /// <summary>Key and token names; each value is a placeholder naming its member.</summary>
    public static class HpaNames
    {
        public const string Control = nameof(Control);
    }
}
