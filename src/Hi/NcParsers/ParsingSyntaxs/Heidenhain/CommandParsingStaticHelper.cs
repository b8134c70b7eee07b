namespace Hi.NcParsers.ParsingSyntaxs.Heidenhain
{
    /// <summary>Key and token names; each value is a placeholder naming its member.</summary>
    public static class CommandParsingStaticHelper
    {
        public const string Arg0 = nameof(Arg0);
        public const string CommandSyntax = nameof(CommandSyntax);
        public const string ControlKind = nameof(ControlKind);
        public const string Target = nameof(Target);
        public const string UseDynArg = nameof(UseDynArg);
    }
}
