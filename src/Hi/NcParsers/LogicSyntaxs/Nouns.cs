namespace Hi.NcParsers.LogicSyntaxs
{
    /// <summary>Key names; each LongName() is a placeholder naming its noun.</summary>
    public static class Nouns
    {
        public static class ソフトNC要素 { public static string LongName() => nameof(ソフトNC要素); }
        public static class ワーキング座標系 { public static string LongName() => nameof(ワーキング座標系); }
        public static class 原点 { public static string LongName() => nameof(原点); }
        public static class X要素 { public static string LongName() => nameof(X要素); }
        public static class Y要素 { public static string LongName() => nameof(Y要素); }
        public static class Z要素 { public static string LongName() => nameof(Z要素); }
    }
}
