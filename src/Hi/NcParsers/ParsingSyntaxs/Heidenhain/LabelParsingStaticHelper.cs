namespace Hi.NcParsers.ParsingSyntaxs.Heidenhain
{
    /// <summary>Key and token names; each value is a placeholder naming its member.</summary>
    public static class LabelParsingStaticHelper
    {
        public const string LabelSyntax = nameof(LabelSyntax);
        public const string TargetLabel = CallWord.Constants.TargetLabelConstant;
    }
}
