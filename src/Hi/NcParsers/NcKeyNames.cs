/*
 * Holds the key names used across the NC parsers. All members but one are consts whose text is
 * their own identifier through nameof. The compiler copies const values into the code that uses
 * them, so renaming one changes the key in callers only after they are rebuilt. The exception is a
 * property that reads its text from the string table.
 */
namespace Hi.NcParsers
{
    /// <summary>Key and token names; each value is a placeholder naming its member, or refers to the key under which the value is also written or read.</summary>
    public static class NcKeyNames
    {
        /// <summary>
        /// A, B and C are single-letter keys, distinct from the longer AbcDegree key.
        /// </summary>
        public const string A = nameof(A);
        public const string AbcDegree = nameof(AbcDegree);
        public const string Applied = nameof(Applied);
        public const string AutomaticToolChange = nameof(AutomaticToolChange);
        public const string AxisIdentification = nameof(AxisIdentification);
        public const string AxisUnitVectorX = nameof(AxisUnitVectorX);
        public const string AxisUnitVectorY = nameof(AxisUnitVectorY);
        public const string AxisUnitVectorZ = nameof(AxisUnitVectorZ);
        public const string AxisWordTurns = nameof(AxisWordTurns);
        public const string B = nameof(B);
        public const string C = nameof(C);
        public const string Coolant = nameof(Coolant);
        public const string Coordinate = nameof(Coordinate);
        public const string Current = nameof(Current);
        public const string CutterX = nameof(CutterX);
        public const string CutterY = nameof(CutterY);
        public const string CutterZ = nameof(CutterZ);
        public const string Direction = nameof(Direction);
        public const string Groove = nameof(Groove);
        public const string GrooveFValue = nameof(GrooveFValue);
        public const string GrooveSpecialValue = nameof(GrooveSpecialValue);
        public const string GSeries = nameof(GSeries);
        public const string HSeries = nameof(HSeries);
        public const string IjkSystem = nameof(IjkSystem);
        public const string Length = nameof(Length);
        public const string LengthSpecialValue = nameof(LengthSpecialValue);
        public const string Linear = nameof(Linear);
        /// <summary>
        /// Unlike the consts, this property is evaluated on each access from the string table, so
        /// its text need not equal its name. It cannot appear where a compile-time constant is
        /// required, such as a switch case label or an attribute argument.
        /// </summary>
        public static string LocalCoordinate => App.Localization.StringTable.CachedString2207();
        public const string McAxes = nameof(McAxes);
        public const string McSystem = nameof(McSystem);
        public const string Mode = nameof(Mode);
        public const string MSeries = nameof(MSeries);
        public const string ProgramBoundary = nameof(ProgramBoundary);
        public const string ProgramOrInitialize = nameof(ProgramOrInitialize);
        public const string ProgramPosition = nameof(ProgramPosition);
        public const string SpecialValue = nameof(SpecialValue);
        public const string Speed = nameof(Speed);
        /// <summary>
        /// SpindleSpeed and SpindleSpeedSpecialValue are separate keys; the first is not a prefix
        /// match for the second unless a caller compares that way.
        /// </summary>
        public const string SpindleSpeed = nameof(SpindleSpeed);
        public const string SpindleSpeedSpecialValue = nameof(SpindleSpeedSpecialValue);
        public const string SpindleStageState = nameof(SpindleStageState);
        public const string Stage = nameof(Stage);
        public const string ToolChangeState = nameof(ToolChangeState);
        public const string ToolOffset = nameof(ToolOffset);
        public const string ToolState = nameof(ToolState);
    }
}
