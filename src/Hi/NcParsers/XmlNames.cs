namespace Hi.NcParsers
{
    /// <summary>Key and token names; each value is a placeholder naming its member, or refers to the key under which the value is also written or read.</summary>
    public static class XmlNames
    {
        public const string A = nameof(A);
        public const string B = nameof(B);
        public const string C = nameof(C);
        public const string DegR = nameof(DegR);
        public const string FanucBlockEndXyz = nameof(FanucBlockEndXyz);
        public const string FanucMachineCoordXyz = nameof(FanucMachineCoordXyz);
        public const string I = nameof(I);
        public const string IsoG68p2Tilt = nameof(IsoG68p2Tilt);
        public const string IsoG68p2TiltSyntax = nameof(IsoG68p2TiltSyntax);
        public const string IsoG68Rotation = nameof(IsoG68Rotation);
        public const string IsoG68RotationSyntax = nameof(IsoG68RotationSyntax);
        public const string J = nameof(J);
        public const string K = nameof(K);
        public static string LocalVariablesKey => App.Localization.StringTable.CachedString3123();
        public const string ProgramOptimResultKey = nameof(ProgramOptimResultKey);
        public static string ProgramResultKey => App.Localization.StringTable.CachedText293();
        public const string RuntimeVariableLookupsKey = nameof(RuntimeVariableLookupsKey);
        public const string Table = nameof(Table);
        public const string UnableOrientationParallelityOfMachineMotion = nameof(UnableOrientationParallelityOfMachineMotion);
        public const string UnableOrientationParallelityOfMachineMotionMsg = nameof(UnableOrientationParallelityOfMachineMotionMsg);
        public const string UnableTableScheduleFromCommandGetG68p2 = nameof(UnableTableScheduleFromCommandGetG68p2);
        public const string UnableTableScheduleFromCommandGetG68p2Msg = nameof(UnableTableScheduleFromCommandGetG68p2Msg);
        public const string VariableEvaluatorExpressionParseErrorMessage = nameof(VariableEvaluatorExpressionParseErrorMessage);
        public const string VariableEvaluatorLocalVariableForwardReferenceWarningMessage = nameof(VariableEvaluatorLocalVariableForwardReferenceWarningMessage);
        public const string VariableEvaluatorLocalVariableNumberFormat = "R";
        public const string VariableEvaluatorSyntax = nameof(VariableEvaluatorSyntax);
        public const string VolatileKey = nameof(VolatileKey);
        public const string VolatileVariableReadingSyntax = nameof(VolatileVariableReadingSyntax);
        public const string X = nameof(X);
        public const string Y = nameof(Y);
        public const string Z = nameof(Z);
    }
}
