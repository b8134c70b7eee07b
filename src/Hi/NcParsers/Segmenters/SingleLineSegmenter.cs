/*
 * Turns every source line into exactly one sentence, passing the line text through unchanged with
 * a span over the whole line, so the parser sees one statement per line. Sentences are yielded
 * lazily as the caller enumerates the lines. There is no configuration, so the XML form is an
 * empty element named XName, which Reg maps back to a new instance.
 */
using System.Xml.Linq;
using Hi.Common.XmlUtils;
using Hi.Common.Collections;
using Hi.Common.FileLines;
using Hi.Common.Messages;
using Hi.NcParsers.Dependencys;

namespace Hi.NcParsers.Segmenters;

/// <summary>
/// NC 文分割器
/// コードを格納した行単位テキスト行を文に分割する
/// 各行をそのまま一つの文として返す
/// </summary>
public class SingleLineSegmenter : ISegmenter, IToXElement
{
    /// <summary>
    /// XName登録を行う
    /// </summary>
    /// <param name="factory">XML生成ファクトリ</param>
    public static void Reg( XFactory? factory = null )
    {
        factory ??= XFactory.Default;
        // TryAdd keeps any generator already registered under this name, and this generator
        // ignores the element's content.
        factory.Generators.TryAdd(
            XName,
            ( d, _, _, _, _ ) => new SingleLineSegmenter() );
    }

    /// <summary>
    /// nameタグ名
    /// </summary>
    public static string XName => nameof(SingleLineSegmenter);
    #region IToXElement実装

    /// <summary>
    /// XML要素を生成する
    /// </summary>
    /// <returns>XML要素</returns>
    public XElement ToXElement()
    {
        return new XElement( (XName)XName );
    }

    #endregion

    private const string SegmenterName = nameof(SingleLineSegmenter);

    #region プロパティ

    /// <summary>
    /// セグメンター名
    /// </summary>
    public string Name => SegmenterName;

    #endregion

    #region メソッド

    /// <summary>
    /// 指定した行単位テキスト（indexedFileLines）の列挙子を使用して文分割（Sentence列挙）を行う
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
            // The line text is passed as is, so a null or empty line still yields its own sentence
            // and sentence order stays aligned with line order.
            yield return new Sentence(
                fileLine.Line,
                new FileLineCharIndexSegment( fileLine ),
                fileLine.FilePath );
        }
    }

    #endregion
}
