/*
 * Builds the parameterized-flag syntax definitions for generic NC code, each tied to the variable
 * prefix given at construction. The settable dwell and canned-cycle lists feed the syntaxes. Every
 * syntax property builds a new object on each read, so edits to those lists or to VarPrefix show
 * up only in syntaxes read afterward. The static bundle keys are plain text read from the string
 * table.
 */
using System.Collections.Generic;
using App.Localization;
using Hi.NcParsers.Keywords.Generic;
using Hi.NcParsers.ParsingSyntaxs;

namespace Hi.NcParsers.Syntaxs
{
    public class GenericSyntaxKit
    {
        // Bundle names, the same as in the other brands' syntax lists.
        public static string VariableAccessingBundleKey => StringTable.CachedText343();
        public static string LogicKitBundleKey => StringTable.CachedText344();
        public static string PostLogicBundleKey => StringTable.CachedText350();
        public static string InspectionBundleKey => StringTable.CachedText352();

        /// <summary>
        /// Spread into a new list, so editing it leaves IsoKeywords.DwellCodes untouched; G4Syntax
        /// passes this list itself, not a copy, to its constructor.
        /// </summary>
        public List<string> DwellCodes { get; set; } = [.. IsoKeywords.DwellCodes];
        public List<string> DwellParamPrefixes { get; set; } = [StringTable.CachedText152(), StringTable.CachedText334(), StringTable.CachedText151()];
        public List<string> DwellMillisecondsPrefixes { get; set; } = [StringTable.CachedText316()];
        /// <summary>
        /// Can be changed after construction; each syntax reads it at the moment it is built.
        /// </summary>
        public string VarPrefix
        {
            get;
            set;
        }
        /// <summary>
        /// Spread into a new list, so edits here never reach IsoKeywords.CannedCycleCodes.
        /// </summary>
        public List<string> CannedCycleCodes { get; set; } = [.. IsoKeywords.CannedCycleCodes];

        public GenericSyntaxKit(string varPrefix)
        {
            VarPrefix = varPrefix;
        }

        /// <summary>
        /// Returns a new list of eight new syntax objects on every read, in this fixed order; a
        /// caller that keeps the list keeps the settings of that moment.
        /// </summary>
        public List<ParameterizedFlagSyntax> ParameterizedFlagSyntaxList => [G4Syntax, G28Syntax, G41G42Syntax, G43G44Syntax, G52Syntax, G68Syntax, G68p2Syntax, CannedCycleSyntax];

        /// <summary>
        /// The prefix lists are spread-copied, so later edits to DwellParamPrefixes or
        /// DwellMillisecondsPrefixes do not alter a syntax already built.
        /// </summary>
        public ParameterizedFlagSyntax G4Syntax => new([], DwellCodes, [], VarPrefix, [StringTable.CachedText314(), StringTable.CachedText315()])
        {
            FloatParamPrefixes = [.. DwellParamPrefixes],
            MillisecondsParamPrefixes = [.. DwellMillisecondsPrefixes],
        };
        public ParameterizedFlagSyntax G28Syntax => new([], [StringTable.CachedText354(),], [], VarPrefix, [StringTable.CachedText314(), StringTable.CachedText315(), StringTable.CachedText321(), StringTable.CachedText151()])
        {
            FloatParamPrefixes = [StringTable.CachedText152(), StringTable.CachedText153(), StringTable.CachedText154(), StringTable.CachedText155(), StringTable.CachedText156(), StringTable.CachedText157()],
        };
        public ParameterizedFlagSyntax G41G42Syntax => new([], [StringTable.CachedText355(), StringTable.CachedText356()], [], VarPrefix, [StringTable.CachedText315()])
        {
            IntParamPrefixes = [StringTable.CachedText327()],
        };
        public ParameterizedFlagSyntax G43G44Syntax => new([], [StringTable.CachedText357(), StringTable.CachedText358()], [], VarPrefix, [StringTable.CachedText315()])
        {
            IntParamPrefixes = [StringTable.CachedText319()],
        };
        /// <summary>
        /// Its float prefixes are the first three of G28Syntax's six.
        /// </summary>
        public ParameterizedFlagSyntax G52Syntax => new([], [StringTable.CachedText359()], [], VarPrefix, [StringTable.CachedText314(), StringTable.CachedText315(), StringTable.CachedText321(), StringTable.CachedText151()])
        {
            FloatParamPrefixes = [StringTable.CachedText152(), StringTable.CachedText153(), StringTable.CachedText154()],
        };
        public ParameterizedFlagSyntax G68Syntax => new([], [StringTable.CachedText360()], [], VarPrefix, [StringTable.CachedText314(), StringTable.CachedText315(), StringTable.CachedText321(), StringTable.CachedText151()])
        {
            FloatParamPrefixes = [StringTable.CachedText152(), StringTable.CachedText153(), StringTable.CachedText154(), StringTable.CachedText329(), StringTable.CachedText330(), StringTable.CachedText331(), StringTable.CachedText333()]
        };
        /// <summary>
        /// Same as G68Syntax except that the last float prefix is dropped.
        /// </summary>
        public ParameterizedFlagSyntax G68p2Syntax => new([], [StringTable.CachedText361()], [], VarPrefix, [StringTable.CachedText314(), StringTable.CachedText315(), StringTable.CachedText321(), StringTable.CachedText151()])
        {
            FloatParamPrefixes = [StringTable.CachedText152(), StringTable.CachedText153(), StringTable.CachedText154(), StringTable.CachedText329(), StringTable.CachedText330(), StringTable.CachedText331()]
        };
        /// <summary>
        /// The only syntax that sets float, int and millisecond prefixes together. The millisecond
        /// entry is written here directly, not taken from DwellMillisecondsPrefixes, so edits to
        /// that list do not affect this syntax. The int entry is the same string that G68Syntax
        /// treats as a float prefix.
        /// </summary>
        public ParameterizedFlagSyntax CannedCycleSyntax => new([], CannedCycleCodes, [], VarPrefix, [StringTable.CachedText314(), StringTable.CachedText315()])
        {
            FloatParamPrefixes = [StringTable.CachedText152(), StringTable.CachedText153(), StringTable.CachedText154(), StringTable.CachedText333(), StringTable.CachedText332(), StringTable.CachedText321(),],
            IntParamPrefixes = [StringTable.CachedText331(),],
            MillisecondsParamPrefixes = [StringTable.CachedText316(),],
        };
    }
}
