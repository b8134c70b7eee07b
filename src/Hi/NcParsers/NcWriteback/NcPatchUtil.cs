/*
 * Edits the text of one NC block: finds a tag's word by regex, reads or rewrites its numeric
 * value, removes it, removes flag words, or inserts a new word next to its neighbours in
 * ConventionalTagOrder. Tag lookups run through FindTag. FindTag drops regex hits that overlap
 * caller-given protected spans or start inside zones built by ProtectionZones.Analyze (bracket
 * interiors, optional quoted contents, equals-form values, name matches). For equals-form tags it
 * tries an assignment spelling first. Edits rewrite the ref string so callers receive the new
 * text, and outcomes come back as NcPatchTagResult or bool. Built patterns are compiled once into
 * a shared concurrent cache, and the static OmitLeadingZero setting affects every number formatted
 * here.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;
using App.Localization;
using Hi.NcParsers.Syntaxs;
using System.Collections.Concurrent;
using System.Text.RegularExpressions;

namespace Hi.NcParsers.NcWriteback
{
    /// <summary>
    /// NC 块文本的就地改写工具:按 tag 查找、读取、设置、插入或删除数值字,
    /// 并避开保护区间(调用方给出的区间、方括号表达式、可选的引号字串、等号式赋值值与名字区)。
    /// </summary>
    public static class NcPatchUtil
    {
        /// <summary>
        /// Numeric literal: an optional sign, then digits with an optional point and fraction, or a
        /// point-led fraction. So "+10", "2." and "-.25" all match, while a lone "." does not.
        /// </summary>
        internal const string NumberPattern = @"[+-]?(?:[0-9]+\.?[0-9]*|[0-9]*\.[0-9]+)";

        /// <summary>
        /// Matches a bracketed run holding at most one level of nested brackets, e.g. "[a[b]c]"; a
        /// more deeply nested run matches only in its inner part.
        /// </summary>
        private const string BracketPattern = @"\[[^\[\]]*(?:\[[^\[\]]*\][^\[\]]*)*\]";

        /// <summary>
        /// 插入新字时参照的常规 tag 顺序。
        /// </summary>
        public static readonly string[] ConventionalTagOrder =
        {
            StringTable.CachedText152(), StringTable.CachedText153(), StringTable.CachedText154(),
            StringTable.CachedText329(), StringTable.CachedText330(), StringTable.CachedText331(),
            StringTable.CachedText155(), StringTable.CachedText156(), StringTable.CachedText157(),
            StringTable.CachedText321(), StringTable.CachedText151()
        };

        /// <summary>
        /// Used in ProtectionZones.Analyze to find assignment signs whose following values become
        /// zones.
        /// </summary>
        private static readonly Regex EqualsRegex = new Regex(StringTable.eo(), RegexOptions.CultureInvariant);
        /// <summary>
        /// Finds bracket expressions in Analyze so their interiors become zones; it is built from
        /// the same string-table piece that BuildTagPattern puts into its value part.
        /// </summary>
        private static readonly Regex BracketRegex = new Regex(StringTable.di());
        /// <summary>
        /// Fallback in MeasureValue when no prefix parser is given or the parser reports no length.
        /// </summary>
        private static readonly Regex ValueRegex = new Regex(StringTable.dL());
        /// <summary>
        /// Decides whether a measured assignment value is a plain number; only then is a tail
        /// measured and the word treated as patchable.
        /// </summary>
        private static readonly Regex NumberRegex = new Regex(StringTable.eP(), RegexOptions.CultureInvariant);
        /// <summary>
        /// Measures text directly after a numeric assignment value that still belongs to the word;
        /// a non-zero tail makes FindEqualsFormTag report the value as not a plain number.
        /// </summary>
        private static readonly Regex TailRegex = new Regex(StringTable.ep(), RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        /// <summary>
        /// Shared by all threads and keyed by the full pattern string, with no entries ever
        /// removed. Each distinct tag, prefix, keyword and spelling combination adds one compiled
        /// Regex with IgnoreCase and CultureInvariant.
        /// </summary>
        private static readonly ConcurrentDictionary<string, Regex> RegexCache = new ConcurrentDictionary<string, Regex>();

        /// <summary>
        /// 为 true 时,写回的小数省略整数部分的前导零(0.5 → .5,-0.25 → -.25)。
        /// </summary>
        public static bool OmitLeadingZero { get; set; }

        /// <summary>
        /// Assembles the word pattern from string-table pieces: a lead, the escaped tag, then a
        /// value part. FindTag tells the value alternatives apart by named groups: number, variable
        /// with the escaped varPrefix, or keyword. The pattern is compiled through GetCachedRegex,
        /// so tag matching ignores case.
        /// </summary>
        private static string BuildTagPattern(string tag, string varPrefix, IReadOnlyList<string> keywordValues = null, NcWordSpelling wordSpelling = null)
        {
            // Each keyword is Regex.Escape'd before joining, so keywords holding regex
            // metacharacters match literally; a null or empty list uses a fixed piece instead.
            string keywordGroup = keywordValues == null || keywordValues.Count == 0
                ? StringTable.CachedText17()
                : StringTable.eh() + string.Join(StringTable.CachedText310(), keywordValues.Select(Regex.Escape)) + StringTable.CachedText136();
            // The feed check needs a wordSpelling; without one, no tag gets blanks or glued leads.
            bool isFeed = wordSpelling != null && string.Equals(tag, StringTable.CachedText321(), StringComparison.OrdinalIgnoreCase);
            string blanks = isFeed && wordSpelling.AllowsBlanksBeforeFeedValue ? StringTable.eI() : StringTable.CachedText17();
            // The feed tag takes GluedFeedLeadPatterns, and axis letters (per
            // NcWordSpelling.IsAxisLetter) take GluedAxisLeadPatterns; other tags and a null
            // spelling get none.
            IReadOnlyList<string> gluedLeads = isFeed
                ? wordSpelling.GluedFeedLeadPatterns
                : wordSpelling != null && NcWordSpelling.IsAxisLetter(tag) ? wordSpelling.GluedAxisLeadPatterns : null;
            string lead = SoftNcUtil.RegexFlagPrefix;
            // Glued lead patterns are inserted raw, not escaped, and grouped with the usual flag
            // prefix, so the word can also be found directly after such a lead.
            if (gluedLeads != null && gluedLeads.Count > 0)
                lead = StringTable.eG() + lead + StringTable.CachedText310() + string.Join(StringTable.CachedText310(), gluedLeads) + StringTable.CachedText136();
            return lead + StringTable.CachedText134() + Regex.Escape(tag) + StringTable.CachedText136()
                + StringTable.eG() + blanks + StringTable.ei() + StringTable.dH() + StringTable.eJ() + blanks + StringTable.ej()
                + Regex.Escape(varPrefix) + StringTable.eK() + StringTable.di() + StringTable.CachedText136()
                + keywordGroup + StringTable.CachedText136();
        }

        /// <summary>
        /// 判断块中 tag 的值是否存在、是否为可改写的数值。
        /// </summary>
        public static NcTagValueKind ProbeTagValue(string blockText, string tag, string varPrefix = "#", IReadOnlyList<(int, int)> protectedSpans = null, IReadOnlyList<string> keywordValues = null, NcWordSpelling wordSpelling = null)
        {
            if (string.IsNullOrEmpty(blockText))
                return NcTagValueKind.Absent;
            TagMatch? match = FindTag(blockText, tag, varPrefix, protectedSpans, keywordValues, wordSpelling);
            if (!match.HasValue)
                return NcTagValueKind.Absent;
            // Any non-number kind maps to Unpatchable: variable and keyword values, and assignment
            // values that carry a tail or are not a plain number.
            if (match.Value.Kind != TagMatchKind.Number)
                return NcTagValueKind.Unpatchable;
            return NcTagValueKind.Number;
        }

        /// <summary>
        /// Gives the start of the whole matched word (lead and tag), not of its value; returns -1
        /// for empty text or no match. Variable and keyword values still yield an index.
        /// </summary>
        internal static int FindTagValueIndex(string blockText, string tag, string varPrefix = "#", IReadOnlyList<(int, int)> protectedSpans = null, IReadOnlyList<string> keywordValues = null, NcWordSpelling wordSpelling = null)
        {
            if (string.IsNullOrEmpty(blockText))
                return -1;
            TagMatch? match = FindTag(blockText, tag, varPrefix, protectedSpans, keywordValues, wordSpelling);
            if (!match.HasValue)
                return -1;
            return match.GetValueOrDefault().Index;
        }

        /// <summary>
        /// 以不变文化格式化数值;小数去掉末尾的零,按 <see cref="OmitLeadingZero"/> 省略前导零。
        /// </summary>
        public static string FormatTagNumber(double value, string format)
        {
            // Invariant culture keeps the decimal separator as '.', which the dot check and the
            // TrimEnd below rely on.
            string rendered = value.ToString(format, CultureInfo.InvariantCulture);
            // Zeros are trimmed only when a point is present, so an integer rendering such as
            // "100" keeps its zeros.
            if (rendered.Contains('.'))
                rendered = rendered.TrimEnd('0'); // 如 "0.500" -> "0.5"、"2.000" -> "2."
            if (OmitLeadingZero)
                rendered = StripLeadingZero(rendered); // 如 0.5 -> .5、-0.25 -> -.25
            return rendered;
        }

        /// <summary>
        /// Needs at least one character after the point: "0." and "-0." stay as they are, so the
        /// result is never a bare "." or "-.".
        /// </summary>
        private static string StripLeadingZero(string v)
        {
            int i = v.Length > 0 && (v[0] == '-' || v[0] == '+') ? 1 : 0;
            return i + 2 < v.Length && v[i] == '0' && v[i + 1] == '.' ? v.Remove(i, 1) : v; // -0.25 -> -.25
        }

        /// <summary>
        /// 设置块中 tag 的数值;tagNumber 为 NaN 时删除该字,块中没有该字时按常规顺序插入。
        /// 值为变量或关键字时拒绝改写。
        /// </summary>
        public static NcPatchTagResult SetTagNumber(ref string blockText, string tag, double tagNumber, string tagNumberFormat, string varPrefix = "#", IReadOnlyList<(int, int)> protectedSpans = null, IReadOnlyList<string> keywordValues = null, bool absorbSeparatorSpaceOnRemove = true, bool rewriteEqualLiteral = false, IReadOnlyList<string> preFeedWordPatterns = null, NcWordSpelling wordSpelling = null)
        {
            // Order of handling: variable or keyword values are refused untouched, then NaN
            // removes the word, otherwise the value is replaced. When no word is found, NaN means
            // Unchanged and any other number is inserted.
            TagMatch? found = FindTag(blockText, tag, varPrefix, protectedSpans, keywordValues, wordSpelling);
            if (found.HasValue)
            {
                TagMatch match = found.GetValueOrDefault();
                if (match.Kind == TagMatchKind.VariableValue)
                    return NcPatchTagResult.RefusedVariableValue;
                if (match.Kind == TagMatchKind.KeywordValue)
                    return NcPatchTagResult.RefusedKeywordValue;
                if (double.IsNaN(tagNumber))
                {
                    // A letter right before the word means it is glued to the preceding word.
                    // Dropping it leaves the separator piece used for inserts if a letter or digit
                    // follows, so the neighbours do not fuse into one word; otherwise another
                    // fixed piece is left.
                    if (match.Index > 0 && char.IsLetter(blockText[match.Index - 1]))
                    {
                        int after = match.Index + match.Length;
                        bool gluedAfter = after < blockText.Length && char.IsLetterOrDigit(blockText[after]);
                        blockText = blockText.Remove(match.Index, match.Length)
                            .Insert(match.Index, gluedAfter ? StringTable.ek() : StringTable.CachedText17());
                    }
                    else if (absorbSeparatorSpaceOnRemove)
                        RemoveWithSeparator(ref blockText, match.Index, match.Length);
                    else
                        blockText = blockText.Remove(match.Index, match.Length);
                    return NcPatchTagResult.Removed;
                }
                string rendered = FormatTagNumber(tagNumber, tagNumberFormat);
                // Unless rewriteEqualLiteral is set, the current text is parsed and re-formatted
                // with the same format, and equal renderings leave the block as written. Example
                // with "0.000": current "1" and new 1.0 both render "1.", so the result is
                // Unchanged and "1" is kept.
                if (!rewriteEqualLiteral
                    && double.TryParse(blockText.Substring(match.ValueIndex, match.ValueLength), NumberStyles.Float, CultureInfo.InvariantCulture, out double current)
                    && FormatTagNumber(current, tagNumberFormat) == rendered)
                    return NcPatchTagResult.Unchanged;
                // Only the value text is replaced; the lead, the tag and any tail of an assignment
                // word stay in place.
                blockText = blockText.Remove(match.ValueIndex, match.ValueLength).Insert(match.ValueIndex, rendered);
                return NcPatchTagResult.Replaced;
            }
            if (double.IsNaN(tagNumber))
                return NcPatchTagResult.Unchanged;
            return InsertTag(ref blockText, tag, FormatTagNumber(tagNumber, tagNumberFormat), varPrefix, protectedSpans, preFeedWordPatterns, wordSpelling);
        }

        /// <summary>
        /// 读取块中 tag 的数值;不存在或不是数值时返回 NaN。
        /// </summary>
        public static double GetTagNumber(string blockText, string tag, string varPrefix = "#", IReadOnlyList<(int, int)> protectedSpans = null, IReadOnlyList<string> keywordValues = null, NcWordSpelling wordSpelling = null)
        {
            // NaN covers empty text, no match, non-number kinds and text that fails invariant
            // parsing alike; ProbeTagValue tells these cases apart.
            if (string.IsNullOrEmpty(blockText))
                return double.NaN;
            TagMatch? found = FindTag(blockText, tag, varPrefix, protectedSpans, keywordValues, wordSpelling);
            if (!found.HasValue || found.Value.Kind != TagMatchKind.Number)
                return double.NaN;
            TagMatch match = found.Value;
            if (!double.TryParse(blockText.Substring(match.ValueIndex, match.ValueLength), NumberStyles.Float, CultureInfo.InvariantCulture, out double value))
                return double.NaN;
            return value;
        }

        /// <summary>
        /// 删除第一个未受保护的标志字及其一侧的分隔空格。
        /// </summary>
        public static bool RemoveFlag(ref string blockText, string flagRegex, IReadOnlyList<(int, int)> protectedSpans = null)
        {
            // The flag pattern is wrapped in the flag prefix and a string-table suffix and
            // searched ignoring case. Because no spelling is passed, only bracket interiors count
            // as zones. Example: removing B from "A B C" also drops the space before it, giving "A
            // C".
            Match match = FirstUnprotectedMatch(blockText, SoftNcUtil.RegexFlagPrefix + flagRegex + StringTable.eL(), protectedSpans);
            if (match == null)
                return false;
            RemoveWithSeparator(ref blockText, match.Index, match.Length);
            return true;
        }

        /// <summary>
        /// 删除第一个未受保护的标志字,并去掉其后文本开头的空白。
        /// </summary>
        public static bool RemoveFlagTrimmingTail(ref string blockText, string flagRegex, IReadOnlyList<(int, int)> protectedSpans = null)
        {
            return RemoveFlagTrimmingTail(ref blockText, flagRegex, out _, protectedSpans);
        }

        /// <summary>
        /// 同上,并给出删除位置(未删除时为 -1)。
        /// </summary>
        public static bool RemoveFlagTrimmingTail(ref string blockText, string flagRegex, out int removedAt, IReadOnlyList<(int, int)> protectedSpans = null)
        {
            removedAt = -1;
            // Unlike RemoveFlag, whitespace before the flag is kept and all whitespace after it,
            // line breaks included, is dropped, so removedAt is where the following text now
            // starts. Example: "A B C" becomes "A C"; "A B" becomes "A ".
            Match match = FirstUnprotectedMatch(blockText, SoftNcUtil.RegexFlagPrefix + flagRegex + StringTable.el(), protectedSpans);
            if (match == null)
                return false;
            blockText = blockText.Substring(0, match.Index) + blockText.Substring(match.Index + match.Length).TrimStart();
            removedAt = match.Index;
            return true;
        }

        /// <summary>
        /// 在从 scopeStart 起、到下一个作用域起点为止的范围内删除参数字,并去掉其后文本开头的空白。
        /// </summary>
        public static bool RemoveScopedParamWordTrimmingTail(ref string blockText, int scopeStart, string paramTag, string varPrefix, IReadOnlyList<(int, int)> protectedSpans = null)
        {
            // An out-of-range scopeStart returns false before any search; scopeStart equal to the
            // length is allowed and finds nothing.
            if (blockText == null || scopeStart < 0 || scopeStart > blockText.Length)
                return false;
            // Scope markers are a string-table piece plus the escaped varPrefix, with a fixed
            // default when it is null. The first unprotected marker at or after scopeStart ends
            // the range. A marker starting exactly at scopeStart ends it there, leaving no room
            // for a word.
            string scopePattern = SoftNcUtil.RegexFlagPrefix + StringTable.eM() + Regex.Escape(varPrefix ?? StringTable.CachedText313()) + StringTable.CachedText136();
            int scopeEnd = blockText.Length;
            foreach (Match scope in Regex.Matches(blockText, scopePattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
            {
                if (scope.Index >= scopeStart && !Overlaps(scope.Index, scope.Length, protectedSpans))
                {
                    scopeEnd = scope.Index;
                    break;
                }
            }
            // The parameter word is matched without keywords or spelling. It is the first
            // unprotected hit at or after scopeStart, and only its start has to lie before
            // scopeEnd.
            Match word = FirstUnprotectedMatch(blockText, BuildTagPattern(paramTag, varPrefix ?? StringTable.CachedText313()), protectedSpans, scopeStart);
            if (word == null || word.Index >= scopeEnd)
                return false;
            // Whitespace after the word is dropped; whitespace before it stays.
            blockText = blockText.Substring(0, word.Index) + blockText.Substring(word.Index + word.Length).TrimStart();
            return true;
        }

        /// <summary>
        /// 判断 sectionKey 所指的 JSON 对象是否带有承接标记。
        /// </summary>
        public static bool IsCarriedSection(JsonObject json, string sectionKey)
        {
            // A null json, a missing key or a non-object value all give false. The marker counts
            // only when its value is non-null, since the JsonObject indexer yields null for both a
            // missing key and a JSON null.
            JsonObject section = json?[sectionKey] as JsonObject;
            return section != null && section[StringTable.em()] != null;
        }

        private static NcPatchTagResult InsertTag(ref string blockText, string tag, string valueText, string varPrefix, IReadOnlyList<(int, int)> protectedSpans, IReadOnlyList<string> preFeedWordPatterns = null, NcWordSpelling wordSpelling = null)
        {
            // The word is the tag and the value with nothing between them. The tag's
            // case-insensitive index in ConventionalTagOrder picks the anchor; an unlisted tag
            // (-1) goes straight to AppendWord.
            string word = tag + valueText;
            int order = Array.FindIndex(ConventionalTagOrder, t => string.Equals(t, tag, StringComparison.OrdinalIgnoreCase));
            // Zones are analysed once with the spelling KeepForWord gives for this tag and reused
            // by each FindTag below. The text is unchanged until the single insert that ends the
            // method.
            NcWordSpelling spelling = wordSpelling?.KeepForWord(tag);
            ProtectionZones zones = ProtectionZones.Analyze(blockText, protectedSpans, spelling);
            // Only the feed tag with pre-feed patterns takes this path. The insert point is the
            // furthest end of the last unprotected match of any pattern, pushed past the first
            // match of each earlier listed tag present. With no pattern match it falls through to
            // the ordinary rules.
            if (order > 0 && preFeedWordPatterns != null && string.Equals(tag, StringTable.CachedText321(), StringComparison.OrdinalIgnoreCase))
            {
                int insertAt = -1;
                foreach (string pattern in preFeedWordPatterns)
                {
                    Match lead = LastUnprotectedMatch(blockText, SoftNcUtil.RegexFlagPrefix + pattern, protectedSpans);
                    if (lead != null)
                        insertAt = Math.Max(insertAt, lead.Index + lead.Length);
                }
                if (insertAt >= 0)
                {
                    for (int i = order - 1; i >= 0; i--)
                    {
                        Match earlier = FirstUnprotectedMatch(blockText, BuildTagPattern(ConventionalTagOrder[i], varPrefix), protectedSpans);
                        if (earlier != null)
                            insertAt = Math.Max(insertAt, earlier.Index + earlier.Length);
                    }
                    blockText = blockText.Insert(insertAt, StringTable.ek() + word);
                    return NcPatchTagResult.Inserted;
                }
            }
            // The first listed tag goes before the first later tag found when scanning in list
            // order, not by position. For example, if list entries 3 and 1 are both present, it
            // goes before entry 1 wherever that sits.
            if (order == 0)
            {
                for (int i = 1; i < ConventionalTagOrder.Length; i++)
                {
                    TagMatch? later = FindTag(blockText, ConventionalTagOrder[i], varPrefix, protectedSpans, null, spelling, zones);
                    if (later.HasValue)
                    {
                        blockText = blockText.Insert(later.Value.Index, word + StringTable.ek());
                        return NcPatchTagResult.Inserted;
                    }
                }
            }
            else if (order > 0)
            {
                // Any other listed tag goes right after the nearest earlier listed tag found,
                // scanning back toward the head of the list.
                for (int i = order - 1; i >= 0; i--)
                {
                    TagMatch? earlier = FindTag(blockText, ConventionalTagOrder[i], varPrefix, protectedSpans, null, spelling, zones);
                    if (earlier.HasValue)
                    {
                        TagMatch match = earlier.Value;
                        blockText = blockText.Insert(match.Index + match.Length, StringTable.ek() + word);
                        return NcPatchTagResult.Inserted;
                    }
                }
            }
            // With no anchor found, the word is appended at the end, before trailing whitespace
            // and protected text.
            return AppendWord(ref blockText, word, protectedSpans);
        }

        /// <summary>
        /// Returns false without analysing when the spelling has neither a name pattern nor
        /// equals-form tags, since only those produce name zones or bare assignment signs.
        /// </summary>
        internal static bool HasTagZones(string blockText, IReadOnlyList<(int, int)> protectedSpans, NcWordSpelling wordSpelling)
        {
            if (string.IsNullOrEmpty(blockText))
                return false;
            if (wordSpelling?.NamePattern == null
                && (wordSpelling?.EqualsFormTags == null || wordSpelling.EqualsFormTags.Count <= 0))
                return false;
            ProtectionZones zones = ProtectionZones.Analyze(blockText, protectedSpans, wordSpelling);
            return zones.HasNameZones || zones.HasBareEquals;
        }

        /// <summary>
        /// True only when the found word came from the equals-form search, whatever its value kind.
        /// </summary>
        internal static bool HasEqualsForm(string blockText, string tag, string varPrefix, IReadOnlyList<(int, int)> protectedSpans, IReadOnlyList<string> keywordValues, NcWordSpelling wordSpelling)
        {
            if (string.IsNullOrEmpty(blockText))
                return false;
            TagMatch? match = FindTag(blockText, tag, varPrefix, protectedSpans, keywordValues, wordSpelling);
            return match.HasValue && match.GetValueOrDefault().HasEqualsForm;
        }

        /// <summary>
        /// Callers running several searches on unchanged text pass zones in to skip re-analysis;
        /// otherwise zones are computed with this spelling.
        /// </summary>
        private static TagMatch? FindTag(string text, string tag, string varPrefix, IReadOnlyList<(int, int)> protectedSpans, IReadOnlyList<string> keywordValues, NcWordSpelling wordSpelling, ProtectionZones zones = null)
        {
            if (zones == null)
                zones = ProtectionZones.Analyze(text, protectedSpans, wordSpelling);
            // For equals-form tags the assignment spelling is tried first, and the ordinary word
            // pattern is used only if no assignment qualifies.
            if (wordSpelling != null && wordSpelling.IsEqualsFormTag(tag))
            {
                TagMatch? equalsForm = FindEqualsFormTag(text, tag, protectedSpans, wordSpelling.EqualsValuePrefixParser, zones);
                if (equalsForm.HasValue)
                    return equalsForm;
            }
            // With NumberedNamesBeforeEqualsAreNoWords set, a hit followed directly by '_', or by
            // optional whitespace and '=', is skipped and the next hit is tried.
            bool skipNamesBeforeEquals = wordSpelling?.NumberedNamesBeforeEqualsAreNoWords ?? false;
            foreach (Match match in UnprotectedMatches(text, BuildTagPattern(tag, varPrefix, keywordValues, wordSpelling), protectedSpans, 0, zones))
            {
                if (skipNamesBeforeEquals && IsFollowedByNameOrEquals(text, match.Index + match.Length))
                    continue;
                // The kind comes from which group matched: the number group gives Number, else the
                // variable group gives VariableValue, else KeywordValue. Value index and length
                // are used only for Number.
                Group number = match.Groups[StringTable.eN()];
                TagMatchKind kind = number.Success
                    ? TagMatchKind.Number
                    : match.Groups[StringTable.en()].Success ? TagMatchKind.VariableValue : TagMatchKind.KeywordValue;
                return new TagMatch(match.Index, match.Length, kind, number.Index, number.Length);
            }
            return null;
        }

        private static TagMatch? FindEqualsFormTag(string text, string tag, IReadOnlyList<(int, int)> protectedSpans, ExpressionPrefixParser parser, ProtectionZones zones)
        {
            foreach (Match match in GetCachedRegex(SoftNcUtil.RegexFlagPrefix + StringTable.CachedText134() + Regex.Escape(tag) + StringTable.eO()).Matches(text))
            {
                // A hit is skipped when it overlaps a protected span, when its start lies in a
                // name zone, or when the offset of '=' within it falls in a value zone, i.e.
                // inside another assignment's value.
                if (Overlaps(match.Index, match.Length, protectedSpans) || zones.OverlapsZones(match.Index, match.Index + match.Value.IndexOf('=')))
                    continue;
                int valueStart = match.Index + match.Length;
                int valueLength = MeasureValue(text, match.Index, valueStart, protectedSpans, parser, out int tailLength);
                // An empty measured value moves on to the next hit instead of failing the search.
                if (valueLength == 0)
                    continue;
                // A value counts as Number only with no tail and numeric text. Otherwise it is
                // VariableValue with value length 0, which SetTagNumber refuses. The word length
                // spans tag, value and tail.
                bool isNumber = tailLength == 0 && NumberRegex.IsMatch(text.Substring(valueStart, valueLength));
                return new TagMatch(match.Index, match.Length + valueLength + tailLength,
                    isNumber ? TagMatchKind.Number : TagMatchKind.VariableValue,
                    valueStart, isNumber ? valueLength : 0, true);
            }
            return null;
        }

        private static int MeasureValue(string text, int wordStart, int valueStart, IReadOnlyList<(int, int)> protectedSpans, ExpressionPrefixParser parser, out int tailLength)
        {
            tailLength = 0;
            // The value may run at most to the first line break after the word start. It is cut
            // where a protected span begins inside that range; spans that start before valueStart
            // do not cut it.
            int end = text.IndexOf('\n', wordStart);
            if (end < 0)
                end = text.Length;
            if (protectedSpans != null)
            {
                foreach ((int spanStart, int _) in protectedSpans)
                {
                    if (spanStart >= valueStart && spanStart < end)
                        end = spanStart;
                }
            }
            if (valueStart >= end)
                return 0;
            string rest = text.Substring(valueStart, end - valueStart);
            int length;
            // The prefix parser measures first. When it is absent, fails or reports no length,
            // ValueRegex's match length is used, and no match gives 0.
            if (parser == null || !parser(rest, out length) || length <= 0)
            {
                Match fallback = ValueRegex.Match(rest);
                if (!fallback.Success)
                    return 0;
                length = fallback.Length;
            }
            // Trailing whitespace is not part of the value. Only a numeric value gets a tail,
            // measured with TailRegex from just after the value up to the same end bound; the
            // returned length excludes the tail.
            string value = rest.Substring(0, length).TrimEnd();
            if (value.Length > 0 && NumberRegex.IsMatch(value))
                tailLength = TailRegex.Match(text, valueStart + value.Length, end - valueStart - value.Length).Length;
            return value.Length;
        }

        /// <summary>
        /// '_' counts only immediately after the hit, while '=' may follow whitespace. Example: a
        /// hit followed by "_A" or " = 5" gives true, one followed by " Y2" gives false.
        /// </summary>
        private static bool IsFollowedByNameOrEquals(string text, int index)
        {
            if (index < text.Length && text[index] == '_')
                return true;
            while (index < text.Length && char.IsWhiteSpace(text[index]))
                index++;
            return index < text.Length && text[index] == '=';
        }

        /// <summary>
        /// Pairs unprotected double quotes line by line and returns the contents between them,
        /// quotes excluded. A quote left open at a line break or at the end runs to that point.
        /// Empty contents are not recorded, and null comes back when there are none. Example: in
        /// A"bc"D the span is (2, 2).
        /// </summary>
        internal static List<(int, int)> FindQuotedSpans(string text, IReadOnlyList<(int, int)> protectedSpans)
        {
            List<(int, int)> spans = null;
            int open = -1;
            // The loop runs one past the last index so that the end of the text closes an open
            // quote just as a line break does.
            for (int i = 0; i <= text.Length; i++)
            {
                bool lineEnd = i == text.Length || text[i] == '\n';
                if (!lineEnd && (text[i] != '"' || IsProtected(i, protectedSpans)))
                    continue;
                if (open >= 0)
                {
                    if (i > open + 1)
                    {
                        if (spans == null)
                            spans = new List<(int, int)>();
                        spans.Add((open + 1, i - open - 1));
                    }
                    open = -1;
                }
                else if (!lineEnd)
                    open = i;
            }
            return spans;
        }

        private static NcPatchTagResult AppendWord(ref string blockText, string word, IReadOnlyList<(int, int)> protectedSpans)
        {
            int end = blockText.Length;
            // Walks back over trailing whitespace and protected characters so the word lands
            // before them. Example: for "X1 (C)" with "(C)" protected, end stops after "X1"; the
            // word goes in there with a separator, and " (C)" stays at the end.
            while (end > 0 && (char.IsWhiteSpace(blockText[end - 1]) || IsProtected(end - 1, protectedSpans)))
                end--;
            // An end of 0 means no unprotected text. Any non-whitespace left is all protected, so
            // the insert is refused; a blank block gets the word appended without separator.
            if (end == 0)
            {
                foreach (char ch in blockText)
                {
                    if (!char.IsWhiteSpace(ch))
                        return NcPatchTagResult.RefusedProtectedText;
                }
                blockText = blockText + word;
                return NcPatchTagResult.Inserted;
            }
            blockText = blockText.Insert(end, StringTable.ek() + word);
            return NcPatchTagResult.Inserted;
        }

        /// <summary>
        /// Zones are analysed with no spelling here, so only bracket interiors count as zones
        /// besides the protected spans.
        /// </summary>
        private static Match FirstUnprotectedMatch(string text, string pattern, IReadOnlyList<(int, int)> protectedSpans, int minIndex = 0)
        {
            foreach (Match match in UnprotectedMatches(text, pattern, protectedSpans, minIndex))
                return match;
            return null;
        }

        /// <summary>
        /// Lazy. The regex scans the whole text from the start, and hits before minIndex are
        /// skipped, not avoided. Only a hit's first character is tested against zones, while
        /// protected spans are checked over its whole length.
        /// </summary>
        private static IEnumerable<Match> UnprotectedMatches(string text, string pattern, IReadOnlyList<(int, int)> protectedSpans, int minIndex = 0, ProtectionZones zones = null)
        {
            if (zones == null)
                zones = ProtectionZones.Analyze(text, protectedSpans, null);
            foreach (Match match in GetCachedRegex(pattern).Matches(text))
            {
                if (match.Index < minIndex || Overlaps(match.Index, match.Length, protectedSpans) || zones.IsInsideZone(match.Index))
                    continue;
                yield return match;
            }
        }

        private static Regex GetCachedRegex(string pattern)
        {
            // GetOrAdd may build a Regex twice under a race, but only one instance is kept per
            // pattern.
            return RegexCache.GetOrAdd(pattern, p => new Regex(p, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant));
        }

        private static Match LastUnprotectedMatch(string text, string pattern, IReadOnlyList<(int, int)> protectedSpans)
        {
            Match last = null;
            // Repeats the first-match search from one past the previous hit until none is left;
            // minIndex grows each round so the loop ends, and the last hit wins. Each round
            // rescans the text.
            for (Match match = FirstUnprotectedMatch(text, pattern, protectedSpans); match != null; match = FirstUnprotectedMatch(text, pattern, protectedSpans, match.Index + 1))
                last = match;
            return last;
        }

        /// <summary>
        /// Half-open ranges: (5,3) and (8,2) touch but do not overlap, since 8 &lt; 8 fails. Null
        /// spans never overlap.
        /// </summary>
        private static bool Overlaps(int start, int length, IReadOnlyList<(int, int)> spans)
        {
            if (spans == null)
                return false;
            foreach ((int spanStart, int spanLength) in spans)
            {
                if (start < spanStart + spanLength && spanStart < start + length)
                    return true;
            }
            return false;
        }

        private static bool IsProtected(int index, IReadOnlyList<(int, int)> protectedSpans)
        {
            return Overlaps(index, 1, protectedSpans);
        }

        /// <summary>
        /// Takes one adjoining plain space, preferring the one before the word: removing B from "A
        /// B C" gives "A C", and from "B C" gives "C". Tabs and other whitespace are left alone.
        /// </summary>
        private static void RemoveWithSeparator(ref string text, int start, int length)
        {
            if (start > 0 && text[start - 1] == ' ')
            {
                start--;
                length++;
            }
            else if (start + length < text.Length && text[start + length] == ' ')
                length++;
            text = text.Remove(start, length);
        }

        /// <summary>
        /// Index and Length cover the whole word, including value and tail for assignment words.
        /// ValueIndex and ValueLength cover only the numeric text that SetTagNumber replaces.
        /// </summary>
        private readonly record struct TagMatch(int Index, int Length, TagMatchKind Kind, int ValueIndex, int ValueLength, bool HasEqualsForm = false);

        /// <summary>
        /// Only Number is patchable; SetTagNumber refuses the other two kinds.
        /// </summary>
        private enum TagMatchKind
        {
            Number = 0,
            VariableValue = 1,
            KeywordValue = 2,
        }

        /// <summary>
        /// Holds two span lists per text. One holds zones where no word may start (bracket
        /// interiors, quoted contents, assignment values); the other holds matches of the
        /// spelling's name pattern. A list is null when it has no entries, and HasBareEquals
        /// records an assignment sign not directly after an equals-form tag.
        /// </summary>
        private sealed class ProtectionZones
        {
            private readonly List<(int, int)> zones;
            private readonly List<(int, int)> names;

            private ProtectionZones(List<(int, int)> zones, List<(int, int)> names, bool hasBareEquals)
            {
                this.zones = zones;
                this.names = names;
                HasBareEquals = hasBareEquals;
            }

            public bool HasBareEquals { get; }

            public bool HasNameZones => names != null;

            public bool IsInsideZone(int index)
            {
                return Overlaps(index, 1, zones) || Overlaps(index, 1, names);
            }

            /// <summary>
            /// Tests the name list at the word start and the value zones at the assignment sign, so
            /// an equals-form tag inside a name or inside another assignment's value is rejected.
            /// </summary>
            public bool OverlapsZones(int nameIndex, int valueIndex)
            {
                return Overlaps(nameIndex, 1, names) || Overlaps(valueIndex, 1, zones);
            }

            /// <summary>
            /// Order matters: later steps skip hits inside zones found earlier, and names are
            /// gathered last so that names inside brackets, quotes or values are ignored.
            /// </summary>
            public static ProtectionZones Analyze(string text, IReadOnlyList<(int, int)> protectedSpans, NcWordSpelling wordSpelling)
            {
                List<(int, int)> zones = null;
                if (text.IndexOf('[') >= 0)
                {
                    foreach (Match bracket in BracketRegex.Matches(text))
                    {
                        // A length above 2 skips an empty "[]"; the zone is the interior only, so
                        // the brackets themselves stay searchable.
                        if (bracket.Length > 2)
                        {
                            if (zones == null)
                                zones = new List<(int, int)>();
                            zones.Add((bracket.Index + 1, bracket.Length - 2));
                        }
                    }
                }
                if (wordSpelling?.QuotedStringsHoldNoWords == true)
                {
                    List<(int, int)> quoted = FindQuotedSpans(text, protectedSpans);
                    if (quoted != null)
                    {
                        if (zones == null)
                            zones = new List<(int, int)>();
                        zones.AddRange(quoted);
                    }
                }
                bool hasBareEquals = false;
                IReadOnlyList<string> equalsFormTags = wordSpelling?.EqualsFormTags;
                // Ends of equals-form tag hits are collected so that an '=' right after one is not
                // bare; any other unprotected '=' outside zones sets HasBareEquals.
                if (equalsFormTags != null && equalsFormTags.Count > 0 && text.IndexOf('=') >= 0)
                {
                    HashSet<int> tagEnds = null;
                    foreach (Match tagMatch in GetCachedRegex(wordSpelling.BuildEqualsFormPattern()).Matches(text))
                    {
                        if (tagEnds == null)
                            tagEnds = new HashSet<int>();
                        tagEnds.Add(tagMatch.Index + tagMatch.Length);
                    }
                    foreach (Match equals in EqualsRegex.Matches(text))
                    {
                        // The zone list grows inside this loop, so an '=' inside a value already
                        // recorded is skipped and its own value is not measured.
                        if (Overlaps(equals.Index, equals.Length, protectedSpans) || Overlaps(equals.Index, 1, zones))
                            continue;
                        if (tagEnds?.Contains(equals.Index) != true)
                            hasBareEquals = true;
                        int valueStart = equals.Index + equals.Length;
                        int valueLength = MeasureValue(text, equals.Index, valueStart, protectedSpans, wordSpelling.EqualsValuePrefixParser, out int tailLength);
                        // The value and its tail become a zone, so words inside an assignment's
                        // value are not found as block words.
                        if (valueLength + tailLength > 0)
                        {
                            if (zones == null)
                                zones = new List<(int, int)>();
                            zones.Add((valueStart, valueLength + tailLength));
                        }
                    }
                }
                List<(int, int)> names = null;
                // Names are looked for only when the text has '=' or ':'; empty hits, hits
                // overlapping protected spans and hits starting in a zone are dropped.
                if (wordSpelling?.NamePattern != null && (text.IndexOf('=') >= 0 || text.IndexOf(':') >= 0))
                {
                    foreach (Match name in GetCachedRegex(wordSpelling.NamePattern).Matches(text))
                    {
                        if (name.Length > 0 && !Overlaps(name.Index, name.Length, protectedSpans) && !Overlaps(name.Index, 1, zones))
                        {
                            if (names == null)
                                names = new List<(int, int)>();
                            names.Add((name.Index, name.Length));
                        }
                    }
                }
                return new ProtectionZones(zones, names, hasBareEquals);
            }
        }
    }
}
