using App.Localization;

namespace Hi.NcParsers
{
    /// <summary>
    /// Key and element names of the older semantics (their text is <see cref="Key.ToString"/>): a placeholder naming the
    /// member, or the key under which the value is written (the tool change and spindle sections).
    /// </summary>
    public static class NcAddress
    {
        /// <summary>A key name.</summary>
        public sealed class Key(Func<string> text)
        {
            public override string ToString() => text();
        }

        public static class E
        {
            public static readonly Key IsInitialized = new(StringTable.CachedString794);
            public static readonly Key PhraseJsonEntries = new(StringTable.CachedText218);
            public static readonly Key SpindleDirection = new(StringTable.CachedString559);
            public static readonly Key SpindleSpeedSemantic = new(() => nameof(SpindleSpeedSemantic));
            public static readonly Key SpindleSpeed_rpm = new(StringTable.Eo);
            public static readonly Key Tool = new(StringTable.CachedString820);
            public static readonly Key _StrokeLimitCheckSemantic = new(() => nameof(_StrokeLimitCheckSemantic));
            public static readonly Key _Tool = new(StringTable.CachedString793);
            public static readonly Key _ToolChangeSemantic = new(() => nameof(_ToolChangeSemantic));
            public static readonly Key _ToolingSemantic = new(() => nameof(_ToolingSemantic));
        }
    }
}
