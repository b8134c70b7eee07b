/*
 * Flat string constants for Heidenhain names, each equal to its member's identifier through
 * nameof. Renaming a member changes the string and any JSON or XML key built from it.
 */
namespace Hi.NcParsers.LogicSyntaxs.Heidenhain
{
    /// <summary>Key and token names; each value is a placeholder naming its member.</summary>
    public static class NcSaxNames
    {
        public const string Auto = nameof(Auto);
        /// <summary>
        /// nameof gives only the simple name, so Base.Objoid yields Objoid and Base.Vars yields
        /// Vars, with no Base prefix.
        /// </summary>
        public static class Base
        {
            public const string Objoid = nameof(Objoid);
            public const string Vars = nameof(Vars);
        }
        /// <summary>
        /// Base_Terms is a flat constant beside the nested Base class, and its value keeps the
        /// underscore.
        /// </summary>
        public const string Base_Terms = nameof(Base_Terms);
        public const string Cmd = nameof(Cmd);
        public const string Cmd_M124 = nameof(Cmd_M124);
        public const string Deco = nameof(Deco);
        public const string Deco_Asf = nameof(Deco_Asf);
        public const string Deco_Close = nameof(Deco_Close);
        public const string Deco_PAxis = nameof(Deco_PAxis);
        public const string Deco_Rel = nameof(Deco_Rel);
        public const string F = nameof(F);
        public const string FAUTO = nameof(FAUTO);
        public const string Feed = nameof(Feed);
        public const string Fmax = nameof(Fmax);
        public const string Functions = nameof(Functions);
        public const string HeidenhainLnOrientationSyntax = nameof(HeidenhainLnOrientationSyntax);
        public const string HeidenhainMFunctionSyntax = nameof(HeidenhainMFunctionSyntax);
        public const string HeidenhainMirrorTransformSyntax = nameof(HeidenhainMirrorTransformSyntax);
        public const string HeidenhainMotionModeSyntax = nameof(HeidenhainMotionModeSyntax);
        /// <summary>
        /// The _FAUTO and _FMAX forms are names of their own, not built from FAUTO or Fmax; Fmax
        /// and FMAX also differ in case.
        /// </summary>
        public const string HeidenhainMotionModeSyntax_FAUTO = nameof(HeidenhainMotionModeSyntax_FAUTO);
        public const string HeidenhainMotionModeSyntax_FMAX = nameof(HeidenhainMotionModeSyntax_FMAX);
        public const string HeidenhainRtcpSyntax = nameof(HeidenhainRtcpSyntax);
        public const string Kind = nameof(Kind);
        public const string Linear = nameof(Linear);
        public const string M128 = nameof(M128);
        public const string M129 = nameof(M129);
        public const string M140 = nameof(M140);
        public const string MB = nameof(MB);
        public const string Motion = nameof(Motion);
        public const string MotionFlag = nameof(MotionFlag);
        public const string ProgramXyz = nameof(ProgramXyz);
        /// <summary>
        /// Rapid yields the same string as MachineStateJsonUtil.Rapid.
        /// </summary>
        public const string Rapid = nameof(Rapid);
        public const string RawText = nameof(RawText);
        public const string Reset = nameof(Reset);
        public const string RotaryWork = nameof(RotaryWork);
        public const string Tcpm = nameof(Tcpm);
        public const string ToolRetracted = nameof(ToolRetracted);
        public const string Trans = nameof(Trans);
        public const string Valued = nameof(Valued);
        public const string WorkpieceCoord = nameof(WorkpieceCoord);
        /// <summary>
        /// X, Y and Z are literal identifiers, separate from the StringTable lookups behind Nc.X
        /// and Keyword_Json.X.
        /// </summary>
        public const string X = nameof(X);
        public const string Y = nameof(Y);
        public const string Z = nameof(Z);
    }
}
