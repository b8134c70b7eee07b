namespace DrameLio
{
    /// <summary>Key and token names; each value is a placeholder naming its member.</summary>
    public static class C
    {
        public static class Cr
        {
            public static class EClMcArcKey
            {
                public const string CenterX = nameof(CenterX);
                public const string CenterY = nameof(CenterY);
                public const string CenterZ = nameof(CenterZ);
                public const string Direction = nameof(Direction);
                public const string NormalX = nameof(NormalX);
                public const string NormalY = nameof(NormalY);
                public const string NormalZ = nameof(NormalZ);
            }
            public static class EClXyzoKey
            {
                public const string XAxisNormalX = nameof(XAxisNormalX);
                public const string XAxisNormalY = nameof(XAxisNormalY);
                public const string XAxisNormalZ = nameof(XAxisNormalZ);
                public const string XAxisPoint = nameof(XAxisPoint);
                public const string YAxisPoint = nameof(YAxisPoint);
                public const string ZAxisPoint = nameof(ZAxisPoint);
            }
            public static class EDefTimeKey
            {
                public const string MachiningTime = nameof(MachiningTime);
            }
            public static class EMoveTypeKey
            {
                public const string IsRapid = nameof(IsRapid);
            }
            public static class EScope
            {
                public const string ClMcArc = nameof(ClMcArc);
                public const string ClXyzo = nameof(ClXyzo);
                public static string DefTime => App.Localization.StringTable.CachedText201();
                public const string McCl = nameof(McCl);
                public static string Tooling => Hi.NcParsers.NcAddress.E._Tool.ToString();
            }
            public static class EToolingKey
            {
                public static string IsChange => Hi.NcParsers.NcAddress.E.IsInitialized.ToString();
                public static string ToolId => Hi.NcParsers.NcAddress.E.Tool.ToString();
            }
            public static class EXsiType
            {
                public const string ClMc = nameof(ClMc);
                public const string ClMcArc = nameof(ClMcArc);
                public const string ClMcRapid = nameof(ClMcRapid);
            }
            public static class EXsiTypeKey
            {
                public const string XsiType = nameof(XsiType);
            }
            public const string XsiType = nameof(XsiType);
        }
        public static class XNames
        {
            public const string ClMc = nameof(ClMc);
            public const string ClMcArc = nameof(ClMcArc);
            public const string CsvTiming = nameof(CsvTiming);
            public const string CsvTooling = nameof(CsvTooling);
        }
    }
}
