namespace Hi.NcParsers.LogicSyntaxs
{
    /// <summary>Key and token names; each value is a placeholder naming its member.</summary>
    public static class CodeEx
    {
        public const string MissingRequiredWord = nameof(MissingRequiredWord);
        public const string NoAxesSpecified = nameof(NoAxesSpecified);
        public const string ReferenceReturnAbcRequiresRotaryAxisConfiguration = nameof(ReferenceReturnAbcRequiresRotaryAxisConfiguration);
        public const string ReferenceReturnAbcSpecifiedButNotInAxisConfiguration = nameof(ReferenceReturnAbcSpecifiedButNotInAxisConfiguration);
    }
}
