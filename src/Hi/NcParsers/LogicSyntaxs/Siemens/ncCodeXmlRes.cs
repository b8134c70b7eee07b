/*
 * Holds string constants, each the exact text of its identifier through nameof, including any
 * leading, inner or trailing underscores. An identifier cannot begin with a digit, so the numeric
 * names carry an underscore that stays part of the value. As consts they are copied into the code
 * that uses them, so a rename reaches callers only when those callers are rebuilt.
 */
namespace Hi.NcParsers.LogicSyntaxs.Siemens
{
    /// <summary>Key and token names; each value is a placeholder naming its member.</summary>
    public static class ncCodeXmlRes
    {
        /// <summary>
        /// The leading underscore is kept, so the value is "_1021", not "1021".
        /// </summary>
        public const string _1021 = nameof(_1021);
        public const string _1028 = nameof(_1028);
        public const string _1340 = nameof(_1340);
        public const string _7004 = nameof(_7004);
        public const string AFP_G40 = nameof(AFP_G40);
        public const string CYCLE_G64 = nameof(CYCLE_G64);
        public const string CYCLE_G6405 = nameof(CYCLE_G6405);
        public const string CYCLE_G642 = nameof(CYCLE_G642);
        public const string CYCLE_G643 = nameof(CYCLE_G643);
        public const string CYCLE_G645 = nameof(CYCLE_G645);
        public const string G510 = nameof(G510);
        public const string G601_G60_G6008 = nameof(G601_G60_G6008);
        public const string G602_G9 = nameof(G602_G9);
        public const string G6405 = nameof(G6405);
        public const string G6407_G64 = nameof(G6407_G64);
        /// <summary>
        /// Underscores joining the parts stay in the text, so this is one key and not four.
        /// </summary>
        public const string G640_G603_G6061_T0340 = nameof(G640_G603_G6061_T0340);
        public const string G641 = nameof(G641);
        public const string G642 = nameof(G642);
        public const string G643 = nameof(G643);
        public const string G645 = nameof(G645);
        public const string G645_CYCLE_G64 = nameof(G645_CYCLE_G64);
        public const string G68 = nameof(G68);
        public const string G69 = nameof(G69);
        /// <summary>
        /// Both trailing underscores are kept, so "NTDAZ__" differs from "NTDAZ_" and from "NTDAZ".
        /// </summary>
        public const string NTDAZ__ = nameof(NTDAZ__);
        public const string PMF_G64 = nameof(PMF_G64);
        public const string ROT = nameof(ROT);
        public const string ROT_R = nameof(ROT_R);
        public const string ROTA = nameof(ROTA);
        public const string RotTransformation = nameof(RotTransformation);
        public const string SiemensPathSmoothingSyntax = nameof(SiemensPathSmoothingSyntax);
        public const string SiemensPivotTransformationSyntax = nameof(SiemensPivotTransformationSyntax);
        public const string SiemensProgrammableFrameSyntax = nameof(SiemensProgrammableFrameSyntax);
        public const string SiemensStopreSyntax = nameof(SiemensStopreSyntax);
        public const string STOPRE = nameof(STOPRE);
        public const string TR_R = nameof(TR_R);
        public const string TRACG = nameof(TRACG);
        public const string TRANS = nameof(TRANS);
        /// <summary>
        /// The trailing underscore is part of the value: "TV_".
        /// </summary>
        public const string TV_ = nameof(TV_);
    }
}
