/*
 * Holds key and message names as strings. Members declared const take their identifier through
 * nameof, while members declared as properties forward to StringTable accessors and are read anew
 * each time. Several properties share an accessor with keys defined elsewhere, so the same text is
 * written and read under different member names.
 */
namespace Hi.NcParsers
{
    /// <summary>Key and token names; each value is a placeholder naming its member, or refers to the key under which the value is also written or read.</summary>
    public static class XmlNames
    {
        public const string A = nameof(A);
        public const string B = nameof(B);
        public const string C = nameof(C);
        /// <summary>
        /// Reads the same StringTable accessor as ValueLabels.Vr, so both names always give
        /// identical text.
        /// </summary>
        public static string DegR => App.Localization.StringTable.CachedText333();
        public const string FanucBlockEndXyz = nameof(FanucBlockEndXyz);
        public const string FanucMachineCoordXyz = nameof(FanucMachineCoordXyz);
        /// <summary>
        /// I, J and K read the same accessors as ValueLabels.Vi, Vj and Vk.
        /// </summary>
        public static string I => App.Localization.StringTable.CachedText329();
        public static string IsoG68p2Tilt => App.Localization.StringTable.CachedText361();
        public const string IsoG68p2TiltSyntax = nameof(IsoG68p2TiltSyntax);
        public static string IsoG68Rotation => App.Localization.StringTable.CachedText360();
        public const string IsoG68RotationSyntax = nameof(IsoG68RotationSyntax);
        public static string J => App.Localization.StringTable.CachedText330();
        public static string K => App.Localization.StringTable.CachedText331();
        public static string LocalVariablesKey => App.Localization.StringTable.CachedString3123();
        public const string ProgramOptimResultKey = nameof(ProgramOptimResultKey);
        /// <summary>
        /// Uses the accessor that also names the first bundle of the Fanuc default list and
        /// SyntaxPiece.xml_codeGroup. Table below forwards here, so the two never differ.
        /// </summary>
        public static string ProgramResultKey => App.Localization.StringTable.CachedText293();
        public const string RuntimeVariableLookupsKey = nameof(RuntimeVariableLookupsKey);
        public static string Table => ProgramResultKey;
        public const string UnableOrientationParallelityOfMachineMotion = nameof(UnableOrientationParallelityOfMachineMotion);
        public const string UnableOrientationParallelityOfMachineMotionMsg = nameof(UnableOrientationParallelityOfMachineMotionMsg);
        public const string UnableTableScheduleFromCommandGetG68p2 = nameof(UnableTableScheduleFromCommandGetG68p2);
        public const string UnableTableScheduleFromCommandGetG68p2Msg = nameof(UnableTableScheduleFromCommandGetG68p2Msg);
        public const string VariableEvaluatorExpressionParseErrorMessage = nameof(VariableEvaluatorExpressionParseErrorMessage);
        public const string VariableEvaluatorLocalVariableForwardReferenceWarningMessage = nameof(VariableEvaluatorLocalVariableForwardReferenceWarningMessage);
        /// <summary>
        /// Unlike its neighbours, this const holds the literal "R", not its own identifier.
        /// </summary>
        public const string VariableEvaluatorLocalVariableNumberFormat = "R";
        public const string VariableEvaluatorSyntax = nameof(VariableEvaluatorSyntax);
        public const string VolatileKey = nameof(VolatileKey);
        public const string VolatileVariableReadingSyntax = nameof(VolatileVariableReadingSyntax);
        /// <summary>
        /// X, Y and Z read the same accessors as ValueLabels.Vx, Vy and Vz.
        /// </summary>
        public static string X => App.Localization.StringTable.CachedText152();
        public static string Y => App.Localization.StringTable.CachedText153();
        public static string Z => App.Localization.StringTable.CachedText154();
    }
}
