namespace DrameLio.Args
{
    /// <summary>Key and token names; each value is a placeholder naming its member, or refers to the key under which the value is also written or read.</summary>
    public static class Common
    {
        public static string A_a => App.Localization.StringTable.CachedText155();
        public static string B_b => App.Localization.StringTable.CachedText156();
        public static string C__YA => nameof(PolarModeDirEnum.YA);
        public static string C__ZB => nameof(PolarModeDirEnum.ZB);
        public static string C_k => App.Localization.StringTable.CachedText157();
    }
}
