/*
 * Splits indexed file lines, held in a LazyLinkedList, into Sentence items, given the dependency
 * list and a diagnostic progress; each segmenter also carries a Name.
 */
using Hi.Common.Collections;
using Hi.Common.FileLines;
using Hi.Common.XmlUtils;
using Hi.NcParsers.Dependencys;

namespace Hi.NcParsers.Segmenters;

public interface ISegmenter : IToXElement
{
  string Name { get; }

  IEnumerable<Sentence> GetSentences(
    LazyLinkedList<IndexedFileLine> indexedFileLines,
    List<INcDependency> ncDependencyList,
    NcDiagnosticProgress ncDiagnosticProgress);
}
