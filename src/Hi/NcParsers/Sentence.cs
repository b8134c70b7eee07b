/*
 * Holds a block of program text with its file path and character range, and derives a locatable
 * first line from them. The first-line property needs the segment's begin position, and the
 * line-list constructors build that segment from their first and last lines.
 */
using System;
using System.Linq;


namespace Hi.NcParsers;

public class Sentence : IGetSentence
{
    public string BlockText { get; }
    public Hi.Common.FileLines.FileLineCharIndexSegment CharIndexSegment { get; set; }
    public string FilePath { get; set; }

    /// <summary>
    /// 代表此 Sentence 的“首行”，用于定位/跳转。
    /// </summary>
    public Hi.Common.FileLines.IndexedFileLine FirstIndexedFileLine
    {
        get
        {
            // With no segment or no begin position there is nothing to locate, so null is returned
            // rather than a line without an index.
            var begin = CharIndexSegment?.Begin;
            if (begin == null)
                return null;

            string line = BlockText;
            if (line != null)
            {
                int nl = line.IndexOf('\n');
                // Only the text before the first line feed is kept, with a trailing carriage
                // return dropped, so "G1 X1\r\nG2" yields "G1 X1".
                if (nl >= 0) line = line.Substring(0, nl).TrimEnd('\r');
            }
            return new Hi.Common.FileLines.IndexedFileLine(begin.FileIndex, FilePath, begin.LineIndex, line);
        }
    }

    public Sentence(string blockText, Hi.Common.FileLines.FileLineCharIndexSegment charIndexSegment, string filePath = null)
    {
        BlockText = blockText;
        CharIndexSegment = charIndexSegment;
        FilePath = filePath;
    }

    public Sentence(Hi.Common.FileLines.IndexedFileLine indexedFileLine)
        : this(indexedFileLine.Line, new Hi.Common.FileLines.FileLineCharIndexSegment(indexedFileLine), indexedFileLine.FilePath) { }

    [Obsolete("Use the (blockText, charSegment, filePath) constructor.")]
    public Sentence(System.Collections.Generic.List<Hi.Common.FileLines.IndexedFileLine> indexedFileLineList)
    {
        BlockText = JoinLines(indexedFileLineList);
        var first = indexedFileLineList?.FirstOrDefault();
        var last = indexedFileLineList?.LastOrDefault();
        FilePath = first?.FilePath;
        if (first != null && last != null)
        {
            // The segment starts at column zero of the first line and ends after the last line's
            // final character. A null last line ends it at column zero.
            CharIndexSegment = new Hi.Common.FileLines.FileLineCharIndexSegment(
                Hi.Common.FileLines.FileLineCharIndex.AtLineBegin(first.FileIndex, first.LineIndex),
                new Hi.Common.FileLines.FileLineCharIndex(last.FileIndex, last.LineIndex, last.Line?.Length ?? 0));
        }
    }

    /// <summary>
    /// Lines are joined with the platform newline.
    /// </summary>
    public static string ConcatenateSentence(System.Collections.Generic.IEnumerable<Hi.Common.FileLines.IIndexedFileLine> lines) => JoinLines(lines);

    internal static string JoinLines(System.Collections.Generic.IEnumerable<Hi.Common.FileLines.IIndexedFileLine> lines) =>
        string.Join(System.Environment.NewLine, lines.Select(l => ((Hi.Common.FileLines.IFileLine)l).Line));

    public Sentence GetSentence()
    {
        return this;
    }
}
