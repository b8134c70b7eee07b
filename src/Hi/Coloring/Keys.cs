namespace Hi.Coloring
{
    /// <summary>Key and token names; each value is a placeholder naming its member.</summary>
    public static class Keys
    {
        public static class Hi
        {
            public static class Coloring
            {
                public const string BasicColorGuide = nameof(BasicColorGuide);
                public const string FuncRangeColorGuide = nameof(FuncRangeColorGuide);
                public const string PlainColorGuide = nameof(PlainColorGuide);
                public const string QuantityColorGuide = nameof(QuantityColorGuide);
                public static readonly DiscreteQuantityColorGuideKeys DiscreteQuantityColorGuide = new();
                public static readonly FilteredColorGuideKeys FilteredColorGuide = new();

                /// <summary>The guide's name (as a string) and the names of its parts.</summary>
                public sealed class DiscreteQuantityColorGuideKeys
                {
                    public string QuantityKey => nameof(QuantityKey);
                    public static implicit operator string(DiscreteQuantityColorGuideKeys _) => nameof(DiscreteQuantityColorGuide);
                }

                /// <summary>The guide's name (as a string) and the names of its parts.</summary>
                public sealed class FilteredColorGuideKeys
                {
                    public string FilterColorGuide => nameof(FilterColorGuide);
                    public static implicit operator string(FilteredColorGuideKeys _) => nameof(FilteredColorGuide);
                }
            }
        }
    }
}
