namespace TalvoVan
{
    /// <summary>Key and token names; each value is a placeholder naming its member.</summary>
    public static class CharSettings
    {
        public const string A_Axis = nameof(A_Axis);
        public const string B_Axis = nameof(B_Axis);
        public const string C_Axis = nameof(C_Axis);
        public const string Spindle = nameof(Spindle);
        public const string X_Axis = nameof(X_Axis);
        public const string Y_Axis = nameof(Y_Axis);
        public const string Z_Axis = nameof(Z_Axis);
    }
}
