namespace Hi.NcParsers.LogicSyntaxs
{
    /// <summary>Key names: the parsing section, the program point and its axis words, as the logic reads them.</summary>
    public static class Nouns
    {
        public static class ソフトNC要素 { public static string LongName() => nameof(ソフトNC要素); }
        public static class ワーキング座標系 { public static string LongName() => App.Localization.StringTable.CachedText293(); }
        public static class 原点 { public static string LongName() => App.Localization.StringTable.Fq(); }
        public static class X要素 { public static string LongName() => App.Localization.StringTable.CachedText152(); }
        public static class Y要素 { public static string LongName() => App.Localization.StringTable.CachedText153(); }
        public static class Z要素 { public static string LongName() => App.Localization.StringTable.CachedText154(); }
    }
}
