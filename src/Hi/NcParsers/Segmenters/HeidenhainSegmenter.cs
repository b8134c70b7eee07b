/*
 * Splits the lines of a Heidenhain NC file into sentences, either one line each or several
 * consecutive lines merged into one. GetSentences walks the lazily linked lines once. It first
 * joins runs of lines that end in a tilde; otherwise it groups lines that repeat the same keyword
 * word with strictly rising numbers. Each group is yielded with its range from the start of its
 * first line to the end of its last. The keyword list and the tilde switch round-trip through
 * ToXElement and the XElement constructor, which Reg registers with an XFactory.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Hi.Common.Collections;
using Hi.Common.FileLines;
using Hi.Common.Messages;
using Hi.Common.XmlUtils;
using Hi.NcParsers.Dependencys;

namespace Hi.NcParsers.Segmenters
{
    public class HeidenhainSegmenter : ISegmenter, IToXElement
    {
        #region 聚合语句关键词

        private const string DefaultKeyword = "BlockKeyword";

        /// <summary>
        /// Each constructor copies this into its own list, so changing one segmenter's keywords
        /// leaves the shared default untouched.
        /// </summary>
        private static readonly List<string> DefaultKeywords = [DefaultKeyword];

        private readonly List<string> keywords;

        private List<string> Keywords => keywords;

        #endregion

        /// <summary>
        /// With no factory given, the generator is added to XFactory.Default.
        /// </summary>
        public static void Reg(XFactory factory = null)
        {
            factory ??= XFactory.Default;
            factory.Generators.TryAdd(
                XName,
                static (e, _, _, _, _) => new HeidenhainSegmenter(e));
        }

        public static string XName => "HeidenhainSegmenter";

        /// <summary>
        /// The element this writes has the same shape that the private constructor reads back.
        /// </summary>
        public XElement ToXElement()
        {
            var r = new XElement(
                XName,
                new XAttribute(nameof(JoinTildeContinuations), JoinTildeContinuations));
            foreach (var i in Keywords)
            {
                r.Add(new XElement("Keyword", i));
            }
            return r;
        }

        /// <summary>
        /// When true, a line ending in a tilde pulls the following lines into its sentence, and
        /// keyword grouping is skipped for that sentence.
        /// </summary>
        public bool JoinTildeContinuations { get; set; } = true;


        public HeidenhainSegmenter()
        {
            keywords = [.. DefaultKeywords];
        }

        private HeidenhainSegmenter(XElement e)
        {
            // Any child element switches to reading Keyword children, so an element whose children
            // all have other names gives an empty keyword list rather than the defaults.
            keywords =
                e.HasElements
                    ? [.. from i in e.Elements("Keyword") select (string)i]
                    : [.. DefaultKeywords];
            // A missing or unparsable attribute leaves the default of true.
            if (
                bool.TryParse(e.Attribute(nameof(JoinTildeContinuations))?.Value, out var v))
            {
                JoinTildeContinuations = v;
            }
        }

        private readonly string name = XName;

        public string Name => name;

        private string GetWord(string i, string j) =>
            Regex
                .Match(
                    i,
                    SoftNcUtil.RegexFlagPrefix + Regex.Escape(j) + @"\S*",
                    RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)
                .Value;

        /// <summary>
        /// Returns null when the input is null or when j is not followed by digits.
        /// </summary>
        private static int? GetNumber(string i, string j)
        {
            var m = Regex.Match(
                i ?? string.Empty,
                SoftNcUtil.RegexFlagPrefix + Regex.Escape(j) + @"(\d+)",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            if (!m.Success)
            {
                return null;
            }
            return int.Parse(m.Groups[1].Value);
        }

        private static readonly Regex ContinuationRegex = new(@".*~\s*$", RegexOptions.Compiled);

        public IEnumerable<Sentence> GetSentences(
            LazyLinkedList<IndexedFileLine> indexedFileLines,
            List<INcDependency> ncDependencyList,
            NcDiagnosticProgress ncDiagnosticProgress)
        {
            var current = indexedFileLines.First;

            while (current != null)
            {
                // next marks the first line after the sentence. If it is left as current.Next, the
                // sentence is the current line alone.
                var next = current.Next;
                var joined = false;

                if (JoinTildeContinuations)
                {
                    // Heidenhain 使用 ~ 结尾续行
                    if (ContinuationRegex.IsMatch(current.Value.Line ?? string.Empty))
                    {
                        joined = true;
                        // next moves past each line examined, so the first line without a tilde
                        // still belongs to the sentence. For lines A~, B~, C, D the sentence runs
                        // from A to C and next is D.
                        for (var i = current.Next; i is not null; i = i.Next)
                        {
                            next = i.Next;
                            if (!ContinuationRegex.IsMatch(i.Value.Line ?? string.Empty))
                            {
                                break;
                            }
                        }
                    }
                }

                if (!joined)
                {
                    // 匹配的关键词
                    var keyWords = string.Join("|", Keywords.Select(Regex.Escape));
                    var match = Regex.Match(
                        current.Value.Line,
                        $@"{SoftNcUtil.RegexFlagPrefix}(?:{keyWords}).*",
                        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
                    if (match.Success)
                    {
                        // match.Value runs from the keyword to the end of the line. The word found
                        // with it must be repeated exactly by following lines for them to join.
                        var lastWord = match.Value;
                        var word = GetWord(current.Value.Line, lastWord);
                        var currentN = GetNumber(current.Value.Line, word);
                        // An empty word leaves nothing to compare, so no following lines are
                        // examined.
                        var j = word.Length > 0 ? current.Next : null;
                        while (j is not null)
                        {
                            var thisWord = GetWord(j.Value.Line, lastWord);
                            if (word != thisWord)
                            {
                                break;
                            }
                            var thisN = GetNumber(j.Value.Line, word);
                            // Lines with no numbers join on the word alone. Otherwise both lines
                            // need a number and it must rise: 3 then 5 joins, but 5 then 5 ends
                            // the group.
                            if (currentN.HasValue || thisN.HasValue)
                            {
                                if (!currentN.HasValue || !thisN.HasValue)
                                {
                                    break;
                                }
                                if (thisN <= currentN)
                                {
                                    break;
                                }
                            }
                            currentN = thisN;
                            j = j.Next;
                            // 推进 next
                            next = j;
                        }
                    }
                }

                // This also covers a tilde line that is the last line, and a keyword line that no
                // following line matched.
                if (next == current.Next)
                {
                    var lazyLinkedListNodeLine = current.Value;
                    yield return new Sentence(
                        lazyLinkedListNodeLine.Line,
                        new(lazyLinkedListNodeLine),
                        lazyLinkedListNodeLine.FilePath);
                } // 返回聚合语句
                else
                {
                    // Because next lies beyond current.Next or is null, this holds at least two
                    // lines.
                    var list = current.Enumerate().TakeWhile(i => i != next).Select(i => i.Value).ToList();
                    var first = list.First();
                    var last = list.Last();
                    yield return new Sentence(
                        Sentence.ConcatenateSentence(list),
                        new(FileLineCharIndex.AtLineBegin(first.FileIndex, first.LineIndex), new FileLineCharIndex(last.FileIndex, last.LineIndex, last.Line?.Length ?? 0)),
                        first.FilePath);
                }

                // A null next ends the loop after the last sentence.
                current = next;
            }
        }
    }
}
