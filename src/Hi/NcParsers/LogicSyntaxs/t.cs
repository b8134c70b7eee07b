namespace Hi.NcParsers.LogicSyntaxs
{
    /// <summary>Key and token names; each value is a placeholder naming its member.</summary>
    public static class t
    {
        public const string changeFromToolId_ = nameof(changeFromToolId_);
        public const string Ep_ = nameof(Ep_);
        public const string hMillimeter_ = nameof(hMillimeter_);
        public const string toolId_ = nameof(toolId_);
        public const string toolOrientation_ = nameof(toolOrientation_);
    }
}
