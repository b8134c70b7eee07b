/*
 * Holds the syntax tables shared by the NC dialects and the regex helpers that pull tag settings
 * out of a line of text. GrabTagSetup and GrabTagAssignment each build one pattern from the given
 * tags and variable prefix and collect every match. Each cuts the matched text out of the caller's
 * string through its ref parameter and returns TagSetup records holding the tag, the setup and the
 * removed text. TrySetPathTagSetup writes those records into a JSON object at a path. The static
 * members depend on one another in declaration order, and some of them reuse instances owned by
 * the dialect utility classes.
 */
using Hi.Common;
using DrameLio.SoftParsers.Raws;
using DrameLio.SoftParsers.SyntaxBased;
using DrameLio.SoftParsers.SyntaxBased.CommentSyntaxs;
using DrameLio.SoftParsers.SyntaxBased.HeidenhainSyntaxs;
using DrameLio.SoftParsers.SyntaxBased.HeidenhainSyntaxs.CyclDefSyntaxs;
using DrameLio.SoftParsers.SyntaxBased.IndexSyntaxs;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace DrameLio.SoftParsers.Syntaxs
{
    public static class NcSyntaxUtil
    {
        /// <summary>
        /// Leaves out null properties, reads and writes NaN and infinities as named literals, and
        /// indents the output.
        /// </summary>
        internal static JsonSerializerOptions DefaultJsonSerializerOptions { get; } = new()
        {
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals,
            WriteIndented = true,
        };

        public static List<string> FloatTagList { get; set; } =
        [
            TagSetup.FloatFTag,
            G54p1Syntax.FloatTag,
            G12p1Syntax.FloatTag,
            SubSyntax.FloatTag,
            MathSyntax.FloatTag,
            MStartSyntax.FloatTag,
            G10p9Syntax.IncheTag,
            G10p7Syntax.FloatTag,
            G10p6Syntax.DegreeTag,
            G31Syntax.FTag,
            G31p1Syntax.FTag,
            G10Syntax.IncheTag,
        ];

        /// <summary>
        /// Holds the same entries as FloatTagList except the last three, which are the G31, G31p1
        /// and G10 tags.
        /// </summary>
        public static List<string> AxisTagList { get; set; } =
        [
            TagSetup.FloatFTag,
            G54p1Syntax.FloatTag,
            G12p1Syntax.FloatTag,
            SubSyntax.FloatTag,
            MathSyntax.FloatTag,
            MStartSyntax.FloatTag,
            G10p9Syntax.IncheTag,
            G10p7Syntax.FloatTag,
            G10p6Syntax.DegreeTag,
        ];

        /// <summary>
        /// MixedNcSyntaxList captures this instance when it is built, so assigning a new value
        /// later does not change that list.
        /// </summary>
        public static SequentialSyntax MixedCommentSyntax { get; set; } = new
        (
            new INcSyntax[]
            {
                new HeadPercentCommentSyntax(),
                new QuoteCommentSyntax(),
                new TailCommentSyntax(TailCommentSyntax.GetSingleCommentHead()),
                new TailCommentSyntax(TailCommentSyntax.GetDoubleCommentHead()),
            }
        );
        public static SequentialSyntax MixedIndexNoteSyntax { get; set; } = new
        (
            new INcSyntax[]
            {
                new HeadIndexSyntax(IndexSyntaxUtil.CommentHead),
                new HeadIndexSyntax(string.Empty),
            }
        );

        /// <summary>
        /// Static initializers run in declaration order, so the properties read here must stay
        /// declared above this one. Reassigning one of them later leaves this list holding the old
        /// instance.
        /// </summary>
        public static List<INcSyntax> MixedNcSyntaxList { get; } =
        [
            MixedCommentSyntax,
            MixedIndexNoteSyntax,
            new CsScriptSyntax(),
            .. new GeneralSyntaxKit(SyntecSyntaxUtil.VarTag).ParameterizedFlagSyntaxList,
            .. new GeneralSyntaxKit(HeidenhainSyntaxUtil.VarTag).ParameterizedFlagSyntaxList,
            .. new GeneralSyntaxKit(SiemensSyntaxUtil.VarTag).ParameterizedFlagSyntaxList,
            MazakSyntaxUtil.G10p9Syntax,
            FanucSyntaxUtil.G54p1Syntax,
            SiemensSyntaxUtil.FlagSyntax,

            new HeidenhainProgramSyntax(),
            new HeidenhainBlkFormSyntax(),
            new HeidenhainCallSyntax(),
            new HeidenhainLblSyntax(),
            new HeidenhainFnSyntax(),
            new HeidenhainCyclDefSyntax(),
            new HeidenhainDatumSettingSyntax(),
            new HeidenhainDatumShiftSyntax(),
            HeidenhainSyntaxUtil.FlagSyntax,
            HeidenhainSyntaxUtil.FTagSetupSyntax,
            new HeidenhainLSyntax(),
            new HeidenhainPlaneSyntax(),
            new HeidenhainToolCallSyntax(),

            new NumberedFlagSyntax
            (
                new string[] { FanucSyntaxUtil.H },
                new string[] { FanucSyntaxUtil.D, FanucSyntaxUtil.T },
                true
            ),
        ];

        /// <summary>
        /// Returns one TagSetup per match in text order and removes each matched piece from
        /// unManagedText. With no match, the text is unchanged and the list is empty.
        /// </summary>
        public static List<TagSetup> GrabTagSetup
        (
            ref string unManagedText,
            IEnumerable<string> targetTags,
            string varPrefix
        )
        {
            // Each match is a target tag after the flag prefix, followed by one of three things:
            // an equal part and a plain number, an equal part and varPrefix plus digits, or
            // whitespace or the end of the text. Case is ignored, and the code reads group 1 as
            // the tag and group 2 as the setup.
            string valueRegex = $@"{SoftNcUtil.EqualRegex}([\d\.]+)";
            string specialRegex = SoftNcUtil.EqualRegex + Regex.Escape(varPrefix) + @"\d+";
            string endRegex = @"(?<endTag>\s+|$)";
            string tagSetupRegex = $"({valueRegex}|{specialRegex}|{endRegex})";
            string tagsRegexes = "(" + string.Join("|", targetTags.Select(Regex.Escape)) + ")";

            MatchCollection matches = Regex.Matches(unManagedText, SoftNcUtil.RegexFlagPrefix + tagsRegexes + tagSetupRegex, RegexOptions.IgnoreCase);
            List<TagSetup> rt = new ();
            int removedLength = 0;

            // The collection keeps the original string, and its matches are ordered and do not
            // overlap. Each removal shifts later matches left, so their index is reduced by the
            // length already removed. For example, after a 5-character match at index 3 is
            // removed, a match found at index 10 sits at index 5.
            foreach (Match match in matches)
            {
                string address = match.Value;
                unManagedText = unManagedText.Remove(match.Index - removedLength, match.Length);
                removedLength += match.Length;
                rt.Add(new (match.Groups[1].Value, match.Groups[2].Value, address));
            }

            return rt;
        }

        internal static void TrySetPathTagSetup
        (
            this JsonObject jsonObject,
            IEnumerable<string> path,
            List<TagSetup> tagSetupList
        )
        {
            // Returning here skips the path lookup for an empty list. For a repeated tag the last
            // setup wins, because each assignment overwrites the key.
            if (!tagSetupList.Any()) return;

            var job = jsonObject.CallJsonObjectByPath(path);
            foreach (var tagSetup in tagSetupList)
            {
                job[tagSetup.Tag] = tagSetup.Setup;
            }
        }
        /// <summary>
        /// Runs GrabTagSetup and then the list overload, so the matched settings are cut from
        /// unManagedText and stored as strings under path.
        /// </summary>
        internal static void TrySetPathTagSetup
        (
            this JsonObject jsonObject,
            IEnumerable<string> path,
            ref string unManagedText,
            IEnumerable<string> targetTags,
            string varPrefix
        )
        {
            List<TagSetup> tagList = GrabTagSetup(ref unManagedText, targetTags, varPrefix).ToList();
            TrySetPathTagSetup(jsonObject, path, tagList);
        }

        /// <summary>
        /// Grabs assignments whose tag is one of targetTags or varPrefix followed by digits. It
        /// returns one TagSetup per match with the trimmed expression and removes the matched text
        /// from unManagedText.
        /// </summary>
        public static List<TagSetup> GrabTagAssignment
        (
            ref string unManagedText,
            IEnumerable<string> targetTags,
            string varPrefix,
            IEnumerable<string>? terminateWords = null
        )
        {
            string targetVarRegex = Regex.Escape(varPrefix) + @"\d+";
            string targetTagRegex = "(" + string.Join("|", targetTags.Select(Regex.Escape).Concat(new string[] { targetVarRegex })) + ")";
            string notParaTagRegex = "(?!" + string.Join("|", targetTags.Select(Regex.Escape).Concat(new string[] { targetVarRegex })) + ")";
            // The setup repeats either a parenthesized segment containing a nested pair of
            // parentheses, or a single character that does not begin a target tag or variable.
            // With tags X and Y, for example, the setup after X stops where the next Y begins.
            string paraStrRegex = $@"(\((.)*\(.*\)(.)*\)|{notParaTagRegex}.)*";
            string setupRegex = $"({paraStrRegex})";

            string matchRegex = SoftNcUtil.RegexFlagPrefix + targetTagRegex + SoftNcUtil.EqualRegex + setupRegex;
            MatchCollection matches = Regex.Matches(unManagedText, matchRegex, RegexOptions.IgnoreCase);
            
            List<string>? terminateList = terminateWords?.ToList();
            Regex? terminateRegex = null;
            // When terminate words are given, this pattern is anchored to the end of a setup and
            // finds one of those words followed by any text and a variable. That tail is split off
            // as the neighbor.
            if (terminateList is {Count: > 0})
            {
                string terminateRegexStr = "((?:" +
                    string.Join("|", terminateList.Select(Regex.Escape)) +
                    @")[\s\S]+" +
                    Regex.Escape(varPrefix) +
                    @"\d+)$";
                terminateRegex = new Regex(terminateRegexStr, RegexOptions.IgnoreCase);
            }

            List<TagSetup> rt = new ();
            int removedLength = 0;

            foreach (Match match in matches)
            {
                string address = match.Value;
                string setupStr = match.Groups[2].Value;
                string neighbor = string.Empty;

                if (terminateRegex != null)
                {
                    var terminateMatch = terminateRegex.Match(setupStr);
                    if (terminateMatch.Success)
                    {
                        neighbor = terminateMatch.Groups[1].Value;
                        setupStr = setupStr[..terminateMatch.Index];
                    }
                }

                setupStr = setupStr.Trim();
                
                // Group 2 ends where the match ends, so the neighbor is a suffix of the address.
                // Dropping it from the removed text leaves the neighbor in unManagedText, and only
                // the shortened length advances removedLength.
                string removeStr = neighbor.Length > 0 ? address[..^neighbor.Length] : address;
                unManagedText = unManagedText.Remove(match.Index - removedLength, removeStr.Length);
                removedLength += removeStr.Length;
                rt.Add(new (match.Groups[1].Value, setupStr, removeStr)); 
            }

            return rt;
        }
    }
}
