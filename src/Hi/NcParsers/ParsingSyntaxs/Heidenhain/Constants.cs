namespace Hi.NcParsers.ParsingSyntaxs.Heidenhain
{
    /// <summary>Key and token names; each value is a placeholder naming its member.</summary>
    public static class Constants
    {
        public const string BlkFormConstant = nameof(BlkFormConstant);
        public const string BlkFormDefinition = nameof(BlkFormDefinition);
        public const string BlkFormName = nameof(BlkFormName);
        public const string BlkFormQADef = nameof(BlkFormQADef);
        public const string BlkFormXIMax = nameof(BlkFormXIMax);
        public const string BlkFormXIMin = nameof(BlkFormXIMin);
        public const string BlkFormXJMax = nameof(BlkFormXJMax);
        public const string BlkFormXJMin = nameof(BlkFormXJMin);
        public const string BlkFormZKMax = nameof(BlkFormZKMax);
        public const string BlkFormZKMin = nameof(BlkFormZKMin);
        public const string CSysDefinition = nameof(CSysDefinition);
        /// <summary>A label call (CALL LBL 1 REP 2); group 1 is the label, group 2 the optional repeat count.</summary>
        public const string CycleCall = @"^\s*CALL\s+LBL\s+(""[^""]*""|\S+)(?:\s+REP\s*(\d+)(?:/\d+)?)?";
        public const string CycleDefinition = nameof(CycleDefinition);
        public const string PgmCall = nameof(PgmCall);
        public const string TempName = nameof(TempName);
    }
}
