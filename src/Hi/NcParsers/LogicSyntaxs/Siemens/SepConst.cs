/*
 * Holds string constants whose values are their own identifiers, taken through nameof, with a
 * nested class for a second group of names.
 */
namespace Hi.NcParsers.LogicSyntaxs.Siemens
{
    /// <summary>Key and token names; each value is a placeholder naming its member.</summary>
    public static class SepConst
    {
        public const string Args = nameof(Args);
        public const string Emp = nameof(Emp);
        public const string Id = nameof(Id);
        public const string ImpossibleMutantPviClear = nameof(ImpossibleMutantPviClear);
        public const string Instance = nameof(Instance);
        /// <summary>
        /// Only the member identifier enters a nameof value, so JsonConst.Flag is "Flag", with no
        /// "JsonConst" prefix.
        /// </summary>
        public static class JsonConst
        {
            public const string Antecedent = nameof(Antecedent);
            public const string Consequent = nameof(Consequent);
            public const string Flag = nameof(Flag);
        }
        public const string Zero = nameof(Zero);
    }
}
