namespace Hi.Milling.Cutters.Resources
{
    /// <summary>Key and token names; each value is a placeholder naming its member.</summary>
    public static class Strings
    {
        public static string FluteDependentAreaEquivalentRatioProfileAbstractNote(object a0) => nameof(FluteDependentAreaEquivalentRatioProfileAbstractNote);
        public const string FluteDependentAreaEquivalentRatioProfileXName = nameof(FluteDependentAreaEquivalentRatioProfileXName);
        public const string FluteSectionFamilyName = nameof(FluteSectionFamilyName);
    }
}
