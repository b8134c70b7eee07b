/*
 * Turns a CSV record stream into sentences: the first line is taken as the header, and every later
 * line becomes one sentence unchanged. While reading the header, it checks the columns against the
 * reserved tags of the CsvRunnerConfig in the dependency list, warns about leftover machine-axis
 * columns and registers the mapped ones.
 */
namespace DrameLio.CsvParsers;

using Hi.Common;
using Hi.NcParsers.Dependencys;
using Hi.Common.XmlUtils;
using System.Xml.Linq;
using Hi.Common.FileLines;
using System.Collections.Immutable;
using Hi.NcParsers.Dependencys.SystemWired;
using Hi.NcParsers;
using Hi.Common.Messages;
using Hi.Common.Collections;
using System.ComponentModel.Design;
using System.Diagnostics.CodeAnalysis;
using Hi.Mapping;
using MathNet.Numerics;
using App.Localization;

public class CsvSegmenter : Hi.NcParsers.Segmenters.ISegmenter, IToXElement
{
    /// <summary>
    /// Null until enumeration of GetSentences reaches the first line; an empty input leaves it
    /// unset and skips column registration.
    /// </summary>
    public List<string> TitleList { get; private set; }
    public static void Reg(XFactory factory = default)
    {
        factory ??= XFactory.Default;
        factory.Generators.TryAdd(CsvSegmenter.XName, (f, d1, d2, _, _) => new CsvSegmenter());
    }
    public static string XName => StringTable.CachedString2169();
    public XElement ToXElement() => new(XName);
    public string Name => StringTable.CachedString2169();
    public IEnumerable<Sentence> GetSentences(LazyLinkedList<IndexedFileLine> indexedFileLines, List<INcDependency> ncDependencyList, NcDiagnosticProgress ncDiagnosticProgress)
    {
        bool isFirst = true;
        foreach (var indexedFileLine in indexedFileLines)
        {
            if (isFirst)//  忽略掉標頭行
            {
                // Splits on every comma, then strips quotes and spaces, so the header "ToolId",
                // M_X gives ToolId and M_X; a null line yields one empty title.
                TitleList = (indexedFileLine.Line ?? string.Empty).Split(',').Select(t => t.Trim().Trim('"').Trim()).ToList();
                // Runs before any sentence is yielded, so the columns are registered by the time a
                // consumer sees the first data row.
                DispatchNcDependencyList(ncDependencyList, ncDiagnosticProgress);
                isFirst = false;
                continue;
            }
            yield return new Hi.NcParsers.Sentence(indexedFileLine);
        }

        void DispatchNcDependencyList(List<INcDependency> ncDependencyList, NcDiagnosticProgress ncDiagnosticProgress)
        {
            var runner = ncDependencyList?.OfType<CsvRunnerConfig>().FirstOrDefault();
            // Falls back to the default tags when the list is null or holds no CsvRunnerConfig.
            runner ??= new CsvRunnerConfig();
            var titleHashSet = runner.EnumerateTags().ToHashSet();
            // Empty titles and reserved tags are dropped, and only the remaining columns go to
            // MappedStepColumns for splitting.
            var (presented, unmapped) = MappedStepColumns.Split(TitleList.Where(s => !string.IsNullOrEmpty(s) && !titleHashSet.Contains(s)));
            if (unmapped.Count > 0)
            {
                var hint = MappedStepColumns.Describe(unmapped);
                ncDiagnosticProgress?.SystemMessageFmt(StringTable.CachedString2170(), $"CSV paired with MachineGroup: {unmapped.Count} machine-axis column(s) have no policy match, treated as marginal-only: {hint}");
            }
            // Host is null when no StepPropertyAccessDictionaryDependency is present.
            MappedStepColumns.Register(
                ncDependencyList?.OfType<StepPropertyAccessDictionaryDependency>().FirstOrDefault()?.Host,
                presented);
        }

    }
}
