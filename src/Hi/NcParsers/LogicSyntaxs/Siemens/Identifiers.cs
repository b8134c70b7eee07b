/*
 * Holds string constants for the Siemens logic syntaxes, each equal to its own identifier through
 * nameof, so a key's text matches the member that names it. Because they are const, the compiler
 * copies every value into the code that uses it. Renaming a member changes the key text in every
 * caller at its next build, and text written under the old name no longer matches.
 */
namespace Hi.NcParsers.LogicSyntaxs.Siemens
{
    /// <summary>Key and token names; each value is a placeholder naming its member.</summary>
    public static class Identifiers
    {
        /// <summary>
        /// nameof yields the bare identifier with its case kept, so the value is "And"; no
        /// namespace or class prefix enters it.
        /// </summary>
        public const string And = nameof(And);
        public const string as_overstate = nameof(as_overstate);
        public const string Axis = nameof(Axis);
        /// <summary>
        /// B1, E1, G1 and S1 are distinct from S, because the digit is part of the identifier and
        /// so of the text.
        /// </summary>
        public const string B1 = nameof(B1);
        public const string b_is_parse_syntax = nameof(b_is_parse_syntax);
        public const string carriedover = nameof(carriedover);
        public const string ConsistencyError = nameof(ConsistencyError);
        public const string E1 = nameof(E1);
        public const string FreeParameters = nameof(FreeParameters);
        public const string G1 = nameof(G1);
        public const string HomePositionCoordinate = nameof(HomePositionCoordinate);
        public const string MachineAxisConfig = nameof(MachineAxisConfig);
        /// <summary>
        /// mcco, mccos and mccot are lower-case and differ from MccoCode, MccosCode and MccotCode
        /// by case and suffix; the strings keep that case exactly, so a case-sensitive comparison
        /// tells them apart.
        /// </summary>
        public const string mcco = nameof(mcco);
        public const string MccoCode = nameof(MccoCode);
        public const string mccos = nameof(mccos);
        public const string MccosCode = nameof(MccosCode);
        public const string mccot = nameof(mccot);
        public const string MccotCode = nameof(MccotCode);
        public const string MccotCode2 = nameof(MccotCode2);
        public const string mccotNegative = nameof(mccotNegative);
        public const string mccotPositive = nameof(mccotPositive);
        public const string mccotSc = nameof(mccotSc);
        public const string mccotStepSc = nameof(mccotStepSc);
        public const string MsgInPlace = nameof(MsgInPlace);
        public const string MustPass = nameof(MustPass);
        /// <summary>
        /// The value is the lower-case "name", not "Name".
        /// </summary>
        public const string name = nameof(name);
        public const string named_attrs = nameof(named_attrs);
        public const string ParametersError = nameof(ParametersError);
        public const string PaType = nameof(PaType);
        public const string PaVals = nameof(PaVals);
        public const string ProgrammingAssistant = nameof(ProgrammingAssistant);
        public const string S = nameof(S);
        public const string S1 = nameof(S1);
        public const string sectionDistance = nameof(sectionDistance);
        public const string SemanticError = nameof(SemanticError);
        public const string SiemensFixedPointReturnSyntax = nameof(SiemensFixedPointReturnSyntax);
        /// <summary>
        /// The long identifier is carried in full; nameof neither shortens nor splits it.
        /// </summary>
        public const string SiemensFixedPointReturnSyntaxSpindleNotSupported = nameof(SiemensFixedPointReturnSyntaxSpindleNotSupported);
        public const string SiemensMachineDataTable = nameof(SiemensMachineDataTable);
        public const string SiemensModalCycleSyntax = nameof(SiemensModalCycleSyntax);
        public const string SiemensModalCycleSyntaxUnsupportedAngleCoord = nameof(SiemensModalCycleSyntaxUnsupportedAngleCoord);
        public const string soft = nameof(soft);
        public const string SpindlePosition = nameof(SpindlePosition);
        public const string stepAngle = nameof(stepAngle);
        public const string stepScaling = nameof(stepScaling);
        public const string SupportError = nameof(SupportError);
        public const string Val1 = nameof(Val1);
        public const string X = nameof(X);
        public const string Y = nameof(Y);
        public const string Z = nameof(Z);
    }
}
