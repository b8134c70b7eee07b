namespace Hi.Milling.FluteContours
{
    /// <summary>Key and token names; each value is a placeholder naming its member.</summary>
    public static class 日本語
    {
        public const string baselineOneContour = nameof(baselineOneContour);
        public const string singleContour = nameof(singleContour);
        public const string trackNum = nameof(trackNum);
        public const string UniformFluting = nameof(UniformFluting);
        public const string 多刃工具一様ねじれ溝加工 = nameof(多刃工具一様ねじれ溝加工);
        public const string 旧一様ねじれ溝加工 = nameof(旧一様ねじれ溝加工);
    }
}
