namespace Hi.NcParsers.ParsingSyntaxs.Heidenhain
{
    /// <summary>Key and token names; each value is a placeholder naming its member.</summary>
    public static class BlkFormWord
    {
        public static class Constants
        {
            public const string BlkFormDisplayConstant = nameof(BlkFormDisplayConstant);
            public const string TargetStateConstant = nameof(TargetStateConstant);
        }
    }
}
