/*
 * Defines string key constants grouped under tool-location, tooling and movement headings. Every
 * constant uses nameof, so its value is spelled exactly like its identifier; for example,
 * ClsfKeys.Radius equals "Radius". Renaming a constant therefore changes the key string as well.
 */
namespace DrameLio.ClsfParsers
{
    public static class ClsfKeys
    {
        /// <summary>
        /// Since the value follows the identifier, code that matches keys by literal text must be
        /// changed together with any rename here.
        /// </summary>
        public const string CutterLocationState = nameof(CutterLocationState);

        public const string X = nameof(X);

        public const string Y = nameof(Y);

        public const string Z = nameof(Z);

        public const string I = nameof(I);

        public const string J = nameof(J);

        public const string K = nameof(K);

        public const string Msys = nameof(Msys);

        public const string Matrix = nameof(Matrix);

        // Tooling
        public const string ClsfToolData = nameof(ClsfToolData);

        public const string D = nameof(D);

        public const string R0 = nameof(R0);

        public const string Rr = nameof(Rr);

        public const string Rz = nameof(Rz);

        public const string TaperAngle_deg = nameof(TaperAngle_deg);

        public const string TipAngle_deg = nameof(TipAngle_deg);

        public const string H = nameof(H);

        public const string ActiveTool = nameof(ActiveTool);

        // Movement
        public const string ClRapidEvent = nameof(ClRapidEvent);

        public const string FeedrateEvent = nameof(FeedrateEvent);

        public const string ClCircleEvent = nameof(ClCircleEvent);

        public const string ClArcEvent = nameof(ClArcEvent);

        /// <summary>
        /// CenterX, CenterY and CenterZ, and AxisI, AxisJ and AxisK below, are separate strings
        /// from the single-letter keys above, so both sets can coexist in one keyed collection.
        /// </summary>
        public const string CenterX = nameof(CenterX);

        public const string CenterY = nameof(CenterY);

        public const string CenterZ = nameof(CenterZ);

        public const string AxisI = nameof(AxisI);

        public const string AxisJ = nameof(AxisJ);

        public const string AxisK = nameof(AxisK);

        public const string Radius = nameof(Radius);

        public const string Turns = nameof(Turns);
    }
}
