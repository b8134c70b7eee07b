namespace Hi.NcParsers.EvaluationSyntaxs.Siemens
{
    /// <summary>Key and token names; each value is a placeholder naming its member.</summary>
    public static class DynamicXml
    {
        public const string Condition = nameof(Condition);
        public const string Et = nameof(Et);
        public const string ItemIndex = nameof(ItemIndex);
        public const string Neut = nameof(Neut);
        public const string Operation = nameof(Operation);
        public const string Siemens = nameof(Siemens);
        public const string Value = nameof(Value);
    }
}
