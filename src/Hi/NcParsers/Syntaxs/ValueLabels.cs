namespace Hi.NcParsers.Syntaxs
{
    /// <summary>Key and token names; each value is a placeholder naming its member.</summary>
    public static class ValueLabels
    {
        public const string Break = nameof(Break);
        public const string ColAssign = nameof(ColAssign);
        public const string EmptyStr = nameof(EmptyStr);
        public const string EqualSeparator = nameof(EqualSeparator);
        public const string ParamJoint = nameof(ParamJoint);
        public const string RepeatedWords = nameof(RepeatedWords);
        public const string TagGroupStart = nameof(TagGroupStart);
        public const string TagGroupStop = nameof(TagGroupStop);
        public const string TagPostfix = nameof(TagPostfix);
        public const string TagPrefix = nameof(TagPrefix);
        public const string TagSeparator = nameof(TagSeparator);
        public const string TagSeparatorOrSpaceGroup = nameof(TagSeparatorOrSpaceGroup);
        public const string TermPrefCmd = nameof(TermPrefCmd);
        public const string TermSuffCmd = nameof(TermSuffCmd);
        public const string Va = nameof(Va);
        public const string VarBody = nameof(VarBody);
        public const string VarBodyFloatGroup = nameof(VarBodyFloatGroup);
        public const string VarBodyFloatSinkNoPower = nameof(VarBodyFloatSinkNoPower);
        public const string VarPrefixEscaped = nameof(VarPrefixEscaped);
        public const string VarSuffix = nameof(VarSuffix);
        public const string VarSuffx = nameof(VarSuffx);
        public const string Vb = nameof(Vb);
        public const string Vg = nameof(Vg);
        public const string Vi = nameof(Vi);
        public const string Vj = nameof(Vj);
        public const string Vk = nameof(Vk);
        public const string Vl = nameof(Vl);
        public const string Vm = nameof(Vm);
        public const string Vo = nameof(Vo);
        public const string Vp = nameof(Vp);
        public const string Vq = nameof(Vq);
        public const string Vr = nameof(Vr);
        public const string Vrs = nameof(Vrs);
        public const string Vrx = nameof(Vrx);
        public const string Vrz = nameof(Vrz);
        public const string Vsk = nameof(Vsk);
        public const string Vtb = nameof(Vtb);
        public const string Vtt = nameof(Vtt);
        public const string Vu = nameof(Vu);
        public const string Vx = nameof(Vx);
        public const string Vy = nameof(Vy);
        public const string Vz = nameof(Vz);
    }
}
