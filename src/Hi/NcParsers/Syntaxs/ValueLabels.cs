using App.Localization;

namespace Hi.NcParsers.Syntaxs
{
    /// <summary>
    /// Word letters, JSON keys and the regex pieces that NcSyntaxUtil puts together. Letters that the
    /// logic reads through StringTable refer to those accessors; the other keys and tokens are
    /// placeholders naming their member. The regex pieces are regex text: group 1 of a tag pattern
    /// is the tag, group 2 the value, and no piece opens another numbered group.
    /// </summary>
    public static class ValueLabels
    {
        // Regex pieces of NcSyntaxUtil.GrabTagValue / GrabTagEqualsValue / GrabTagAssignment.
        /// <summary>Separator before the next assignment (or terminate word) inside a right-hand side.</summary>
        public const string Break = @"\s+";
        /// <summary>Closes a predicted assignment start and takes the rest of the text (group 1).</summary>
        public const string ColAssign = @"\s*=).*)";
        public const string EmptyStr = "";
        public const string EqualSeparator = @"\s*=\s*";
        /// <summary>A bracketed expression value ([#1+2]), optionally signed.</summary>
        public const string ParamJoint = @"[-+]?\[(?>[^\[\]]+|\[(?<bo>)|\](?<-bo>))*(?(bo)(?!))\]";
        public const string TagGroupStart = "((?:(?:";
        public const string TagGroupStop = ")|";
        public const string TagPostfix = ")";
        public const string TagPrefix = "(";
        public const string TagSeparator = "|";
        public const string TagSeparatorOrSpaceGroup = @"\s*";
        /// <summary>Right-hand side of an assignment: one word, brackets may hold spaces.</summary>
        public const string TermPrefCmd = @"((?:\[[^\]]*\]|[^\s\[])*?";
        public const string TermSuffCmd = @"(?:\[[^\]]*\]|[^\s\[])*)";
        /// <summary>The number of a variable (#100).</summary>
        public const string VarBody = @"\d+";
        /// <summary>A numeric value as group 2.</summary>
        public const string VarBodyFloatGroup = @"([-+]?(?:\d+\.?\d*|\.\d+))";
        public const string VarBodyFloatSinkNoPower = @"^\s*[-+]?(?:\d+\.?\d*|\.\d+)";
        public const string VarPrefixEscaped = @"[-+]?";
        /// <summary>A numeric value.</summary>
        public const string VarSuffix = @"[-+]?(?:\d+\.?\d*|\.\d+)";
        /// <summary>Leaves the value to the right-hand-side parser: the value group matches nothing.</summary>
        public const string VarSuffx = "{0}";

        public const string RepeatedWords = nameof(RepeatedWords);

        // Word letters.
        public static string Va => StringTable.CachedText155();
        public static string Vb => StringTable.CachedText156();
        public const string Vg = nameof(Vg);
        public static string Vi => StringTable.CachedText329();
        public static string Vj => StringTable.CachedText330();
        public static string Vk => StringTable.CachedText331();
        public const string Vl = nameof(Vl);
        public const string Vm = nameof(Vm);
        public const string Vo = nameof(Vo);
        public static string Vp => StringTable.CachedText316();
        public static string Vq => StringTable.CachedText332();
        public static string Vr => StringTable.CachedText333();
        public const string Vrs = nameof(Vrs);
        public const string Vrx = nameof(Vrx);
        public const string Vrz = nameof(Vrz);
        public const string Vsk = nameof(Vsk);
        public const string Vtb = nameof(Vtb);
        public const string Vtt = nameof(Vtt);
        public static string Vu => StringTable.CachedText334();
        public static string Vx => StringTable.CachedText152();
        public static string Vy => StringTable.CachedText153();
        public static string Vz => StringTable.CachedText154();
    }
}
