/*
 * Assembles the Mazak NC syntax list and supplies the regex helpers that pull tag words out of a
 * block's unparsed text. DefaultSyntaxList groups its syntaxes into five bundles: parsing,
 * variable accessing, logic, post logic and inspection. DefaultSyntaxList and G10p9Syntax are
 * expression-bodied properties, so each read builds fresh instances. The NcSyntaxUtil helpers
 * share one pattern: build a case-insensitive regex, collect each match as a TagValue, then cut
 * the matched spans out of the caller's text by ref, working from the last span back. SetTagValues
 * then writes the collected words into a JSON object, keeping repeated tags in an array instead of
 * overwriting them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using App.Localization;
using Hi.Common;
using Hi.NcParsers.EvaluationSyntaxs;
using Hi.NcParsers.EvaluationSyntaxs.Evaluation;
using Hi.NcParsers.EvaluationSyntaxs.Fanuc;
using Hi.NcParsers.ParsingSyntaxs;
using Hi.NcParsers.ParsingSyntaxs.CommentSyntaxs;
using Hi.NcParsers.ParsingSyntaxs.Fanuc;
using Hi.NcParsers.InspectionSyntaxs;
using Hi.NcParsers.LogicSyntaxs;
using Hi.NcParsers.PostLogicSyntaxs;

namespace Hi.NcParsers.Syntaxs
{
    /// <summary>
    /// Mazak syntax 用ヘルパー。
    /// </summary>
    public static class MazakSyntaxUtil
    {
        /// <summary>
        /// 変数記号。
        /// </summary>
        public const string VarTag = "#";

        /// <summary>
        /// Mazak 固有:G10p9 (calibration on/off) syntax。
        /// </summary>
        public static ParameterizedFlagSyntax G10p9Syntax => new ParameterizedFlagSyntax(
            [], ["G10p9"], [], SituationFlagEnum.StandardOption, [StringTable.CachedText314(), StringTable.CachedText315()])
        { IntParamPrefixes = [ValueLabels.Vx] };

        /// <summary>
        /// Mazak 向けの BundleSyntax リスト。
        /// </summary>
        public static List<INcSyntax> DefaultSyntaxList => new()
        {
              new BundleSyntax(StringTable.CachedText293(),
              [
                  new TapeBoundarySyntax(),
                  new FanucProgramNumberSyntax(),
                  new QuoteCommentSyntax(),
                  new HeadIndexSyntax(StringTable.CachedText341()),
                  new CsScriptSyntax(),
                  new BlockSkipSyntax(),
                  new FanucIfThenParsingSyntax(),
                  new FanucWhileDoParsingSyntax(),
                  new TagAssignmentSyntax(null, [], SituationFlagEnum.StandardOption, null),
                  FanucSyntaxUtil.G43p4Syntax ,
                  FanucSyntaxUtil.G05p1Syntax,
                  FanucSyntaxUtil.G05Syntax,
                  .. new GenericSyntaxKit(SituationFlagEnum.StandardOption).ParameterizedFlagSyntaxList,
                  FanucSyntaxUtil.M98Syntax,
                  FanucSyntaxUtil.M99Syntax,
                  FanucSyntaxUtil.M198Syntax,
                  FanucSyntaxUtil.G65Syntax,
                  FanucSyntaxUtil.G66Syntax,
                  G10p9Syntax,
                  FanucSyntaxUtil.G54p1Syntax,
                  new FanucGotoParsingSyntax(),
                  new FloatTagValueSyntax(
                      [],
                      NcSyntaxUtil.FloatTagList,
                      variableTag: SituationFlagEnum.StandardOption
                  ),
                  new FloatTagValueSyntax([], [ValueLabels.Vtt, ValueLabels.Vtb, ValueLabels.Vrs, ValueLabels.Vrx, ValueLabels.Vrz, StringTable.CachedText157(), StringTable.CachedText321(), StringTable.CachedText151()], variableTag: SituationFlagEnum.StandardOption ),
                  new IntegerTagValueSyntax([], [ValueLabels.Vm, ValueLabels.Vp, ValueLabels.Vg, ValueLabels.Vl, ValueLabels.Vsk, StringTable.CachedText322(), StringTable.CachedText327(), StringTable.CachedText319()], situationFlag: SituationFlagEnum.StandardOption ),
                  new NumberedFlagSyntax([StringTable.CachedText306()], [StringTable.CachedText314(), StringTable.CachedText315()], allowDecimal: true ),
              ]),
              new BundleSyntax(GenericSyntaxKit.VariableAccessingBundleKey, new List<ISituNcSyntax>
              {
                  new VariableEvaluatorSyntax
                  {
                      // Five lookups are handed to the variable evaluator here: local, volatile,
                      // Fanuc position, Fanuc tool offset and Fanuc system control. The Mazak list
                      // reuses the Fanuc lookups rather than defining its own.
                      RuntimeVariableLookups =
                      [
                          new LocalVariableLookup(),
                          new VolatileVariableLookup(),
                          new FanucPositionVariableLookup(),
                          new FanucToolOffsetVariableLookup(),
                          new FanucSystemControlVariableLookup(),
                      ]
                  },

                  new FanucMacroCallSyntax(),
                  new SubProgramCallSyntax(),
                  new SubProgramReturnSyntax(),
                  FanucModalMacroSyntax.Setup,
                 new FanucIfThenSyntax(),
                new RetainedCommonVariableReadingSyntax(),
                new VolatileVariableReadingSyntax(),
                new FanucLocalVariableReadingSyntax(),
                new FanucSystemControlVariableSyntax(),
                 new FanucWhileDoSyntax(),
                 new FanucGotoSyntax(),
             }),
              new BundleSyntax(GenericSyntaxKit.LogicKitBundleKey, new List<ISituNcSyntax>
              {
                  new PolarGCodeCheckSyntax(),
                  PositioningSyntax.Default,
                  UnitModeSyntax.Default,
                  PlaneSelectSyntax.Default,
                  new FeedrateSyntax(),
                  new MCodeExpansionSyntax(),
                  new SpindleSpeedSyntax(),
                  new DwellSyntax(),
                  new CoolantSyntax(),
                  new FanucPathSmoothingSyntax(),
                  new ToolChangeSyntax(),
                  new ProgramEndSyntax(), new ProgramEndCleanSyntax(), new ProgramStopSyntax(),
                  new IsoG68RotationSyntax(),
                  new IsoG68p2TiltSyntax(),
                  new G53p1RotaryPositionSyntax(),
                  new ToolHeightOffsetSyntax(),
                  new PolarInterpolationSyntax(),
                  new ProgramRxczSyntax(),
                  new McAbcSyntax(),

                  new IsoCoordinateOffsetSyntax(),
                  new IsoLocalCoordinateOffsetSyntax(),
                  new G43p4RtcpSyntax(),
                  new PivotTransformationSyntax(),
                  new CannedCycleResolveSyntax { Group01CancelsCycle = true },
                  new DrillingCycleSyntax(),
                  new PeckDrillingCycleSyntax(),
                  new HighSpeedPeckCycleSyntax(),
                  new BoringCycleSyntax(),
                  new FineBoringSyntax(),
                  new BackBoringSyntax(),
                  new TappingCycleSyntax(),
                  new MachineCoordSelectSyntax(),
                  IncrementalResolveSyntax.Default,
                  ProgramXyzSyntax.Default,
                  new ReferenceReturnSyntax(),
                  new ToolChangeMotionSyntax(),
                  new McXyzSyntax(),
                  new McAbcXyzFallbackSyntax(),
                  new McAbcCyclicPathSyntax(),
                  new CircularMotionSyntax(),
                  new LinearMotionSyntax(),
                  new SpindleDirectionFallbackSyntax(),
                  ModalCarrySyntax.Logic,
              }),
              new BundleSyntax(GenericSyntaxKit.PostLogicBundleKey, new List<ISituNcSyntax>
              {
                  new RadiusCompensationSyntax(),
                  ModalCarrySyntax.PostLogic,
                  FanucModalMacroSyntax.Expansion,
              }),
              new BundleSyntax(GenericSyntaxKit.InspectionBundleKey, new List<ISituNcSyntax>
              {
                  new UnconsumedCheckSyntax(),
                  new ProgramXyzBackfillSyntax(),
              }),
        };
    }

    /// <summary>
    /// 汎用 NcSyntaxUtil。タグ値抽出用の regex ユーティリティとタグルックアップ table を提供する。
    /// </summary>
    public static class NcSyntaxUtil
    {
        /// <summary>Variable prefix that a Heidenhain word value may name (X+Q5): the Q prefix.</summary>
        public static string CrossTagValueSeperateRegex => StringTable.CachedText332();

        /// <summary>
        /// 繰り返しワード用のキー。
        /// </summary>
        public const string RepeatedWordsKey = "RepeatedWords";

        /// <summary>
        /// This single shared instance is what GetJsonOptions returns, so a caller that changes it
        /// changes it for every other caller. Null properties are left out, NaN and Infinity may be
        /// written as named literals, and output is indented.
        /// </summary>
        private static readonly System.Text.Json.JsonSerializerOptions jsonSerializerOptions = new()
        {
            DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
            NumberHandling = System.Text.Json.Serialization.JsonNumberHandling.AllowNamedFloatingPointLiterals,
            WriteIndented = true
        };
        /// <summary>
        /// Default word list for float-valued tags. DefaultSyntaxList reads FloatTagList each time
        /// it is built, so replacing this list through the setter changes syntax lists built
        /// afterward.
        /// </summary>
        private static List<string> floatTagList = new(
            [
                ValueLabels.Vx,
                ValueLabels.Vy,
                ValueLabels.Vz,
                ValueLabels.Vi,
                ValueLabels.Vj,
                ValueLabels.Vk,
                ValueLabels.Vr,
                ValueLabels.Va,
                ValueLabels.Vb,
                ValueLabels.Vo,
                ValueLabels.Vq,
                ValueLabels.Vu,
            ]);

        /// <summary>
        /// Same entries as floatTagList except Vo, Vq and Vu.
        /// </summary>
        private static List<string> axisTagList = new(
            [
                ValueLabels.Vx,
                ValueLabels.Vy,
                ValueLabels.Vz,

                ValueLabels.Vi,
                ValueLabels.Vj,
                ValueLabels.Vk,

                ValueLabels.Vr,
                ValueLabels.Va,
                ValueLabels.Vb,
            ]);

        /// <summary>
        /// Returns the shared options object itself, not a copy.
        /// </summary>
        internal static JsonSerializerOptions GetJsonOptions() => jsonSerializerOptions;

        /// <summary>
        /// This static property has no locking, and the setter replaces the whole list for every
        /// later reader.
        /// </summary>
        public static List<string> FloatTagList { get => floatTagList; set => floatTagList = value; }

        /// <summary>
        /// 軸系タグ (X, Y, Z, I, J, K, R, A, B)。
        /// </summary>
        public static List<string> AxisTagList { get => axisTagList; set => axisTagList = value; }

        /// <summary>
        /// <inheritdoc cref="Hi.NcParsers.ParsingSyntaxs.TagValueSyntax{TValue}" path="/summary" />
        /// </summary>
        public static List<TagValue> GrabTagValue(ref string unparsedText, IEnumerable<string> targetTags, string varPrefix, bool allowSpacedValue = false)
        {
            // Each piece of the pattern comes from ValueLabels. Group 1 of the final regex is read
            // as the tag and group 2 as the value.
            var PARAM_PATTERN = ValueLabels.ParamJoint;

            // varPrefix is escaped so that a prefix such as "#" is matched literally.
            var RE_TAG_PARAM_PATTERN = ValueLabels.VarPrefixEscaped + Regex.Escape(varPrefix) + ValueLabels.VarBody;

            var VALUE_PATTERN = ValueLabels.VarSuffix;

            // Value part of the pattern. It can join the param pattern, a prefixed variable
            // reference and a value suffix.
            var REGEX_PATTERN = $"{ValueLabels.TagPrefix}{PARAM_PATTERN}{ValueLabels.TagSeparator}{RE_TAG_PARAM_PATTERN}{ValueLabels.TagSeparator}{VALUE_PATTERN}{ValueLabels.TagPostfix}";

            // Escaping each target tag makes tags containing regex metacharacters match literally.
            var TAG_PATTERN = ValueLabels.TagPrefix + string.Join(ValueLabels.TagSeparator, targetTags.Select(Regex.Escape)) + ValueLabels.TagPostfix;

            // When allowSpacedValue is true, an extra separator-or-space group goes between the
            // tag and the value.
            var regexRaw = SoftNcUtil.RegexFlagPrefix + TAG_PATTERN + (allowSpacedValue ? ValueLabels.TagSeparatorOrSpaceGroup : ValueLabels.EmptyStr) + REGEX_PATTERN;
            // Matching ignores case and culture, so lowercase words in the text are also grabbed.
            var matchCollection = Regex.Matches(unparsedText, regexRaw, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            var tagValues = new List<TagValue>();
            // Results are collected in left-to-right order of the matches.
            foreach (Match m in matchCollection)
            {
                // The whole match text is kept as the third field, the text that is removed below.
                tagValues.Add(new TagValue(m.Groups[1].Value, m.Groups[2].Value, m.Value));
            }
            // Spans are removed from the last match back to the first so that each earlier match's
            // Index still points at unchanged text. For example, with 2-character matches at 0 and
            // 2 in a 4-character text, removing at 2 and then at 0 works. Removing at 0 first
            // would leave a 2-character text, and Remove(2, 2) would throw.
            for (var i = matchCollection.Count - 1; i >= 0; i--)
            {
                unparsedText = unparsedText.Remove(matchCollection[i].Index, matchCollection[i].Length);
            }
            return tagValues;
        }

        /// <summary>
        /// 指定 path の JSON object に tag 群を書き出す。
        /// 同一 tag が複数ある場合は繰り返しワード配下の配列に集約する。
        /// </summary>
        internal static void SetTagValues(this JsonObject jsonObject,
            IEnumerable<string> tagValueKeyPath,
            List<TagValue> target,
            Func<string, JsonNode>? JsonValueFactory = null)
        {
            // An empty list returns before the path lookup, so jsonObject is left exactly as it
            // was.
            if (!target.Any()) return;

            var parentNode = JsonUtil.CallJsonObjectByPath(jsonObject, tagValueKeyPath);
            // The default factory turns each value into a JSON string node through the implicit
            // string conversion. A custom factory must return a new node on each call, because a
            // JsonNode can belong to only one parent.
            JsonValueFactory ??= (str => str);
            // Tags are compared without regard to case, so "x" after "X" counts as a repeat.
            var MultipleSetController = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var t in target)
            {
                // Only the first occurrence of a tag is stored directly on the parent. For
                // example, X1 X2 X3 gives X:"1" and RepeatedWords.X:["2","3"].
                if (MultipleSetController.Add(t.Tag))
                {
                    parentNode[t.Tag] = JsonValueFactory(t.Value);
                }
                else
                {
                    // Creates the RepeatedWords object on first use. If that key holds something
                    // other than an object, it is replaced. The assignment expression returns the
                    // new object.
                    var repeatNode = (parentNode[ValueLabels.RepeatedWords] as JsonObject) ?? (parentNode[ValueLabels.RepeatedWords] = new JsonObject())!;
                    // The array key uses the repeated word's own casing, which may differ from the
                    // key stored at the top level.
                    var repeatNodeTag = (repeatNode[t.Tag] as JsonArray) ?? (repeatNode[t.Tag] = new JsonArray())!;

                    (repeatNodeTag as JsonArray)!.Add(JsonValueFactory(t.Value));
                }
            }
        }

        /// <summary>
        /// <see cref="GrabTagValue"/> の抽出結果を指定 path の JSON object に書き出す。
        /// </summary>
        internal static void SetGrabbedTagValues(this JsonObject jsonObject,
            IEnumerable<string> tagValueKeyPath,
            ref string unparsedText,
            IEnumerable<string> targetTags,
            string varPrefix,
            Func<string, JsonNode>? JsonValueFactory = null,
            bool allowSpacedValue = false)
        {
            // Removes the matched words from unparsedText before anything is written. When nothing
            // matches, both the text and the JSON stay unchanged.
            var tagValues = GrabTagValue(ref unparsedText, targetTags, varPrefix, allowSpacedValue).ToList();
            SetTagValues(jsonObject, tagValueKeyPath, tagValues, JsonValueFactory);
        }
        /// <summary>
        /// Grab from unparsedText, "T3=123", "T3 = 123", "T30123=1"
        /// </summary>
        public static List<TagValue> GrabTagEqualsValue(ref string unparsedText, IEnumerable<string> targetTags, ExpressionPrefixParser? rhsPrefixParser = null)
        {
            // Alternation of the escaped target tags. Group 1 of both patterns below is the tag.
            var PARAM_PATTERN = ValueLabels.TagPrefix + string.Join(ValueLabels.TagSeparator, targetTags.Select(Regex.Escape)) + ValueLabels.TagPostfix;

            var REGEX_PATTERN = $"{PARAM_PATTERN}{ValueLabels.EqualSeparator}{ValueLabels.VarBodyFloatGroup}";

            var tagValues = new List<TagValue>();

            // With no parser, the value must fit VarBodyFloatGroup, and group 2 supplies it
            // directly.
            if (rhsPrefixParser == null)
            {
                var matchCollection = Regex.Matches(unparsedText, SoftNcUtil.RegexFlagPrefix + REGEX_PATTERN, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
                foreach (Match m in matchCollection)
                {
                    tagValues.Add(new TagValue(m.Groups[1].Value, m.Groups[2].Value, m.Value));
                }
                // Removes spans from the end backward for the same reason as in GrabTagValue.
                for (var i = matchCollection.Count - 1; i >= 0; i--)
                {
                    unparsedText = unparsedText.Remove(matchCollection[i].Index, matchCollection[i].Length);
                }
                return tagValues;
            }

            // With a parser, the regex (plus VarSuffx) locates only the tag and its equals part.
            // The right side is measured separately from the text that follows the match.
            var matchCollection2 = Regex.Matches(unparsedText, SoftNcUtil.RegexFlagPrefix + REGEX_PATTERN + ValueLabels.VarSuffx, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            // Walks matches from last to first. Each removal therefore leaves earlier Index values
            // valid.
            for (var i = matchCollection2.Count - 1; i >= 0; i--)
            {
                var m = matchCollection2[i];
                // The remainder is taken from the current text, so any later match has already
                // been cut out of it.
                var remainder = unparsedText.Substring(m.Index + m.Length);
                // Falls back when the parser fails or reports no characters consumed.
                if (!rhsPrefixParser(remainder, out var consumed) || consumed <= 0)
                {
                    // The fallback regex's match length becomes the consumed count. If that regex
                    // does not match either, this word is skipped and left in the text.
                    var medium = Regex.Match(remainder, ValueLabels.VarBodyFloatSinkNoPower);
                    if (!medium.Success) continue;
                    consumed = medium.Length;
                }
                // A right side that is only whitespace is skipped, leaving the text untouched.
                var rhs = remainder.Substring(0, consumed).Trim();
                if (rhs.Length == 0) continue;
                // The original text spans the match plus the consumed characters, untrimmed. For
                // example, a 3-character match at index 4 with 5 consumed characters removes 8
                // characters starting at 4.
                var original = unparsedText.Substring(m.Index, m.Length + consumed);
                unparsedText = unparsedText.Remove(m.Index, m.Length + consumed);
                // Inserting at the front restores left-to-right order despite the backward walk.
                tagValues.Insert(0, new TagValue(m.Groups[1].Value, rhs, original));
            }
            return tagValues;
        }

        /// <summary>
        /// 代入文 ("A=COS 25.2", "B=4*5", "#1=#2") を抽出し、抽出した部分を <paramref name="unparsedText"/> から取り除く。
        /// </summary>
        /// <param name="unparsedText">未解析テキスト。抽出部分は取り除かれる。</param>
        /// <param name="targetTags">対象タグ名 (e.g., <c>["M"]</c>).</param>
        /// <param name="varPrefix">変数記号 (<c>"#"</c>).</param>
        /// <param name="terminateWords">右辺の終端とみなすワードのリスト。</param>
        /// <param name="rhsPrefixParser">右辺の先頭から式の長さを判定するパーサー。</param>
        public static List<TagValue> GrabTagAssignment(
            ref string unparsedText,
            IEnumerable<string> targetTags,
            string varPrefix,
            IEnumerable<string>? terminateWords = null,
            ExpressionPrefixParser? rhsPrefixParser = null)
        {
            // A prefixed variable, such as "#1" with prefix "#", is accepted as a left side
            // alongside the target tags.
            var PARAM_PATTERN = Regex.Escape(varPrefix) + ValueLabels.VarBody;
            var ALL_ALTERNATIVES = ValueLabels.TagPrefix + string.Join(ValueLabels.TagSeparator, targetTags.Select(Regex.Escape).Concat([PARAM_PATTERN])) + ValueLabels.TagPostfix;
            // Group 2, the right side, is captured between TermPrefCmd and TermSuffCmd and may be
            // cut shorter below.
            var RHS_PATTERN = ValueLabels.TermPrefCmd + ValueLabels.VarBody + ValueLabels.TermSuffCmd;
            var REGEX_PATTERN = $"{ALL_ALTERNATIVES}{ValueLabels.EqualSeparator}{RHS_PATTERN}";

            var matchCollection = Regex.Matches(unparsedText, SoftNcUtil.RegexFlagPrefix + REGEX_PATTERN, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

            // The terminate words are materialized once, because they are used both in the check
            // and in the regex.
            var termList = terminateWords?.ToList();
            Regex? termPrediction = null;
            // The terminator regex is built only when at least one terminate word is given.
            // Otherwise only the parser can shorten a right side.
            if (termList != null && termList.Count > 0)
            {
                // Looks for a boundary, one of the escaped terminate words as group 1, then a
                // prefixed variable and ColAssign. This finds where a following assignment starts
                // inside a captured right side.
                termPrediction = new Regex(ValueLabels.Break + $"{ValueLabels.TagGroupStart}{string.Join(ValueLabels.TagSeparator, termList.Select(Regex.Escape))}{ValueLabels.TagGroupStop}" +
                    Regex.Escape(varPrefix) + ValueLabels.VarBody + ValueLabels.ColAssign, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            }

            var tagValues = new List<TagValue>();
            // Spans are recorded and removed after the loop, because every Index in
            // matchCollection refers to the text as it was before any removal.
            var removeReplaceRegexes = new List<(int index, int length)>();
            foreach (Match m in matchCollection)
            {
                var rhs = m.Groups[2].Value;
                var lumpTerm = ValueLabels.EmptyStr;
                // A successful parser with a positive length takes precedence, and terminate words
                // are tried only otherwise. For example, if group 2 is "4*5 M3" and the parser
                // reports 3, the value is "4*5" and " M3" becomes lumpTerm.
                if (rhsPrefixParser != null && rhsPrefixParser(m.Groups[2].Value, out var valueLength) && valueLength > 0)
                {
                    lumpTerm = m.Groups[2].Value.Substring(valueLength);
                    rhs = m.Groups[2].Value.Substring(0, valueLength);
                }
                else if (termPrediction != null)
                {
                    // The right side is cut at the start of the terminator match, and group 1's
                    // text becomes lumpTerm.
                    var prentTerm = termPrediction.Match(rhs);
                    if (prentTerm.Success)
                    {
                        lumpTerm = prentTerm.Groups[1].Value;
                        rhs = rhs.Substring(0, prentTerm.Index);
                    }
                }

                // Trimming happens after the cut, so the spaces in front of a split-off word do
                // not stay in the value.
                rhs = rhs.Trim();

                var removeReplaceRegex = m.Value;

                // lumpTerm's length is taken off the end of the matched text, so that trailing
                // part stays in unparsedText for later syntaxes.
                if (lumpTerm.Length>0)
                {
                    removeReplaceRegex = removeReplaceRegex.Substring(0, removeReplaceRegex.Length - lumpTerm.Length);
                }

                // The removal length is the shortened text, starting at the original match index.
                removeReplaceRegexes.Add((m.Index, removeReplaceRegex.Length));
                tagValues.Add(new TagValue(m.Groups[1].Value, rhs, removeReplaceRegex));
            }
            // Spans are removed last-first so that earlier indexes stay valid.
            for (var i = removeReplaceRegexes.Count - 1; i >= 0; i--)
            {
                unparsedText = unparsedText.Remove(removeReplaceRegexes[i].index, removeReplaceRegexes[i].length);
            }
            // Results are in left-to-right order of the matches, and each holds the trimmed value
            // and the exact text that was removed.
            return tagValues;
        }
    }
}
