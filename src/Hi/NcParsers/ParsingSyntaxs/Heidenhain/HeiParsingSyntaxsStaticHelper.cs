namespace Hi.NcParsers.ParsingSyntaxs.Heidenhain
{
    /// <summary>Key and token names; each value is a placeholder naming its member, or the name it stands for elsewhere.</summary>
    public static class HeiParsingSyntaxsStaticHelper
    {
        public const string BlockCallCycl = nameof(BlockCallCycl);
        public const string CallCad = nameof(CallCad);
        public const string CyclCallSyntax = nameof(CyclCallSyntax);
        public const string CycleDefine = HeidenhainCyclDefSyntax.CyclDefConst;
        public const string CycleDefSyntax = nameof(CycleDefSyntax);
        public const string DynAxis = nameof(DynAxis);
        public const string DynAxVal = nameof(DynAxVal);
        public const string FunctionAssignSyntax = nameof(HeidenhainFnAssignmentSyntax);
        public const string FunctionFeatureSyntax = nameof(FunctionFeatureSyntax);
        public const string GotoSyntax = nameof(GotoSyntax);
        /// <summary>A conditional jump (FN 12: IF +Q1 LT +3 GOTO LBL 1): ArgTarget and Arg0 are the compared values, the UseDynArg group the label.</summary>
        public const string GotoSyntaxRegex = @"^\s*(?:FN\s*12\s*:\s*)?IF\s+(?<ArgTarget>\S+)\s+" + Keywords.Heidenhain.HeidenhainGoto.OpLt
            + @"\s+(?<Arg0>\S+)\s+(?<Control>GOTO)\s+LBL\s+(?<" + UseDynArg + @">""[^""]*""|\S+)";
        public const string HeidenhainC = nameof(HeidenhainC);
        public const string LblSet = nameof(LblSet);
        public const string LbsSyntax = nameof(LbsSyntax);
        /// <summary>A label statement (LBL 1, LBL "NAME"); group 1 is the label.</summary>
        public const string LbsSyntaxRegex = @"^\s*LBL\s+(""[^""]*""|\S+)";
        public const string LocalVar = nameof(LocalVar);
        public const string UseDynArg = nameof(UseDynArg);
    }
}
