/*
 * Splits each source line into sentences at a single delimiter character and yields them lazily as
 * the caller enumerates the line list. Each sentence carries its text, without the delimiter, and
 * a file, line and character span that locates it in the source. The delimiter is the only state:
 * it is fixed at construction and survives an XML round trip through ToXElement and the element
 * constructor, which Reg registers with the factory under XName.
 */
using System.Xml.Linq;
using Hi.Common.XmlUtils;
using Hi.Common.Collections;
using Hi.Common.FileLines;
using Hi.Common.Messages;
using Hi.NcParsers.Dependencys;

namespace Hi.NcParsers.Segmenters;

/// <summary>
/// 行内区切り文字セグメンター
/// 行内の区切り文字（デフォルトは ';'）で文を分割する方式
/// </summary>
public class InlineDelimiterSegmenter : ISegmenter, IToXElement
{
    /// <summary>
    /// XName登録を行う
    /// </summary>
    /// <param name="factory">XML生成ファクトリ</param>
    public static void Reg( XFactory? factory = null )
    {
        // Falls back to the shared default factory. TryAdd leaves any generator already registered
        // under the same name in place, so repeated calls do not replace it.
        factory ??= XFactory.Default;
        factory.Generators.TryAdd(
            XName,
            ( d, _, _, _, _ ) => new InlineDelimiterSegmenter( d ) );
    }

    /// <summary>
    /// nameタグ名
    /// </summary>
    public static string XName => nameof(InlineDelimiterSegmenter);

    #region IToXElement実装

    /// <summary>
    /// XML要素を生成する
    /// </summary>
    /// <returns>XML要素</returns>
    public XElement ToXElement()
    {
        // This attribute name must stay equal to DelimiterAttributeName, or the element
        // constructor would not find it and would fall back to the default delimiter.
        return new XElement(
            (XName)XName,
            new XAttribute( "Delimiter", Delimiter ) );
    }

    #endregion

    private const string DelimiterAttributeName = "Delimiter";
    private const string SegmenterName = nameof(InlineDelimiterSegmenter);

    private readonly char delimiter;

    /// <summary>
    /// 区切り文字のデフォルト値
    /// </summary>
    public static readonly char DefaultDelimiter = ';';

    #region プロパティ

    /// <summary>
    /// 区切り文字
    /// </summary>
    public char Delimiter => delimiter;

    /// <summary>
    /// セグメンター名
    /// </summary>
    public string Name => SegmenterName;

    #endregion

    #region コンストラクタ

    /// <summary>
    /// デフォルト区切り文字（';'）を使用するインラインデリミタセグメンターを作成する
    /// </summary>
    public InlineDelimiterSegmenter()
        : this( DefaultDelimiter )
    {
    }

    /// <summary>
    /// 指定した区切り文字を使用するインラインデリミタセグメンターを作成する
    /// </summary>
    /// <param name="delimiter">文区切り文字</param>
    public InlineDelimiterSegmenter( char delimiter )
    {
        this.delimiter = delimiter;
    }

    /// <summary>
    /// XMLから生成する
    /// </summary>
    /// <param name="d">XML要素</param>
    private InlineDelimiterSegmenter( XElement d )
    {
        // A missing or empty attribute gives DefaultDelimiter, and a longer value keeps only its
        // first character, so "ab" becomes 'a'.
        XAttribute? xDelimiter = d.Attribute( DelimiterAttributeName );
        this.delimiter = xDelimiter != null && xDelimiter.Value.Length > 0
            ? xDelimiter.Value[ 0 ]
            : DefaultDelimiter;
    }

    #endregion

    #region メソッド

    /// <summary>
    /// 指定した行単位テキスト（indexedFileLines）を区切り文字で分割して文分割（Sentence列挙）を行う
    /// </summary>
    /// <param name="indexedFileLines">コードを格納した行リスト</param>
    /// <param name="ncDependencyList">検査間依存情報</param>
    /// <param name="ncDiagnosticProgress">診断の状態と進捗状況</param>
    /// <returns>文情報の列挙</returns>
    public IEnumerable<Sentence> GetSentences(
        LazyLinkedList<IndexedFileLine> indexedFileLines,
        List<INcDependency> ncDependencyList,
        NcDiagnosticProgress ncDiagnosticProgress )
    {
        foreach ( IndexedFileLine fileLine in indexedFileLines )
        {
            string? line = fileLine.Line;
            // A null line still produces one empty sentence spanning the whole line, so that line
            // keeps its place in the output.
            if ( line == null )
            {
                // 行がnullの場合は空の文を返す
                yield return new Sentence(
                    string.Empty,
                    new FileLineCharIndexSegment( fileLine ),
                    fileLine.FilePath );
                continue;
            }

            // 行を区切り文字で分割（行内に複数文がある場合）
            int startIdx = 0;
            // An empty line never enters this loop and so produces no sentence. When a line ends
            // with the delimiter, startIdx reaches Length and no trailing empty sentence follows,
            // so "A;B;" gives only "A" and "B".
            while ( startIdx < line.Length )
            {
                int delimIdx = line.IndexOf( Delimiter, startIdx );
                if ( delimIdx < 0 )
                {
                    // 残りの行末部分
                    string rest = line[ startIdx.. ];
                    yield return new Sentence(
                        rest,
                        new FileLineCharIndexSegment(
                            new FileLineCharIndex( fileLine.FileIndex, fileLine.LineIndex, startIdx ),
                            new FileLineCharIndex( fileLine.FileIndex, fileLine.LineIndex, line.Length ) ),
                        fileLine.FilePath );
                    break;
                }

                // 区切り文字までを文として返す
                string segment = line[ startIdx..delimIdx ];
                yield return new Sentence(
                    segment,
                    new FileLineCharIndexSegment(
                        new FileLineCharIndex( fileLine.FileIndex, fileLine.LineIndex, startIdx ),
                        new FileLineCharIndex( fileLine.FileIndex, fileLine.LineIndex, delimIdx ) ),
                    fileLine.FilePath );

                // 次の文の開始位置（区切り文字の次）
                startIdx = delimIdx + 1;
            }
        }
    }

    #endregion
}
