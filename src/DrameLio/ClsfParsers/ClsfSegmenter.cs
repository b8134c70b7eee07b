/*
 * Groups indexed file lines into sentences. A line is continued when its text ends in $ after the
 * comment is cut off and trailing whitespace is trimmed; such a line opens or extends a group, and
 * the next line that does not end in $ closes it. GetSentences walks the lines lazily. It yields a
 * one-line Sentence for each ordinary line, and a combined Sentence for each group that spans from
 * the start of the first line to the end of the last. Reg registers a parameterless constructor
 * with XFactory under XName, and ToXElement writes back an empty element with that name, so the
 * segmenter carries no settings.
 */
using App.Localization;
using Hi.Common.Collections;
using Hi.Common.FileLines;
using Hi.Common.Messages;
using Hi.Common.XmlUtils;
using Hi.NcParsers;
using Hi.NcParsers.Dependencys;
using Hi.NcParsers.Segmenters;
using System.Xml.Linq;
using Progress = System.IProgress<Hi.Common.Messages.IMessage>;

namespace DrameLio.ClsfParsers
{
    /// <summary>
    /// CLSF 文件的语句分段器。
    /// 以 $ 结尾的行与其后续行合并为一条语句。
    /// </summary>
    public class ClsfSegmenter : ISegmenter, IToXElement
    {
        #region 静态构建函数

        /// <summary>
        /// 派生类型需要实现并在模块中调用你写好的 Reg 函数
        /// 使XFactory中有派生类的构建函数
        /// </summary>
        public static void Reg(XFactory factory = default)
        {
            // A null factory falls back to XFactory.Default, and TryAdd keeps any generator
            // already stored under XName, so calling Reg again keeps the first registration.
            factory ??= XFactory.Default;
            factory.Generators.TryAdd(XName,
                static (element, @namespace, baseDirectory, progress, args)
                => new ClsfSegmenter());
        }

        /// <summary>
        /// 名字。
        /// </summary>
        public static string XName => StringTable.CachedString2180();

        #endregion

        #region 类型成员

        /// <summary>
        /// 转换为Xml源。详见Xml2024文档D.2.4。
        /// </summary>
        public XElement ToXElement()
        {
            var result = new XElement(XName);
            return result;
        }

        /// <summary>
        /// 判断去除注释后的行是否以 $ 结尾（续行）。
        /// </summary>
        internal static bool IsContinuationLine(string line)
        {
            // StripComment returns null for a null line, so a null line, an empty line or a line
            // that is only a comment never counts as continued.
            var core = StripComment(line)?.TrimEnd();
            return !string.IsNullOrEmpty(core) && core[^1] == '$';
        }

        /// <summary>
        /// 剥离行尾注释。
        /// </summary>
        internal static string StripComment(string line)
        {
            if (line is null)
                return null;
            // An ordinal search finds the first occurrence of the marker and drops everything from
            // it on, so a $ written after the marker does not continue the line.
            var cut = line.IndexOf(StringTable.CachedString2181(), StringComparison.Ordinal);
            return cut < 0 ? line : line[..cut];
        }
        /// <summary>
        /// 名称。
        /// </summary>
        public string Name => StringTable.CachedString2180();

        /// <summary>
        /// 获取语句。
        /// </summary>
        /// <param name="indexedFileLines"> 索引文件行</param>
        /// <param name="ncDependencyList">语句依赖表，可空。</param>
        /// <param name="ncDiagnosticProgress">NC诊断进度</param>
        /// <returns> 语句集合。 </returns>
        public IEnumerable<Sentence> GetSentences(
            LazyLinkedList<IndexedFileLine> indexedFileLines,
            List<INcDependency> ncDependencyList,
            NcDiagnosticProgress ncDiagnosticProgress)
        {
            List<IndexedFileLine> group = null;
            foreach (var fileLine in indexedFileLines)
            {
                // Inside a group every line is added, including the one that ends it; for example,
                // lines A$, B$ and C give a single sentence made of A, B and C.
                if (group is not null)
                {
                    group.Add(fileLine);
                    if (IsContinuationLine(fileLine.Line))
                        continue;
                    yield return CombineToSentence(group);
                    group = null;
                    continue;
                }
                if (IsContinuationLine(fileLine.Line))
                {
                    group = [fileLine];
                    continue;
                }
                yield return new Sentence(fileLine);
            }
            // When the file ends while a group is still open, for example because the last line
            // ends in $, that group is still yielded as a sentence.
            if (group is not null)
                yield return CombineToSentence(group);
        }

        /// <summary>
        /// 把多行（$ 续行）合并为一条语句。
        /// </summary>
        private static Sentence CombineToSentence(List<IndexedFileLine> group)
        {
            var first = group[0];
            var last = group[^1];
            // The segment runs from the start of the first line to just past the last character of
            // the last line, and a null last line gives column 0; the file path is taken from the
            // first line.
            return new Sentence(Sentence.JoinLines(group),
                new FileLineCharIndexSegment(
                    FileLineCharIndex.AtLineBegin(first.FileIndex, first.LineIndex),
                    new FileLineCharIndex(last.FileIndex, last.LineIndex,
                        last.Line?.Length ?? 0)),
                first.FilePath);
        }

        #endregion
    }
}
