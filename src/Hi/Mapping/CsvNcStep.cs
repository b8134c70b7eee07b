/*
 * Maps a CSV of controller-recorded rows onto the machining steps of a ClStrip. Each row carries a
 * 1-based file and line number, a time, optional machine-coordinate XYZABC values and any number
 * of extra numeric columns. The header fixes which columns are reserved; every other column
 * becomes a per-row list of doubles in header order. EntryCsv parses the rows, which are then
 * grouped by file-line index and matched to the run of steps whose source command starts at that
 * index. Each step in the run gets an interpolated actual time and buffered step-variable writes,
 * flushed in batches and finally registered as step variables.
 */
using System.Globalization;
using System.Linq;
using System.Numerics;
using Hi.Common;
using Hi.Common.CsvUtils;
using Hi.Common.FileLines;
using Hi.Common.Collections;
using Hi.Common.Messages;
using Hi.Common.PathUtils;
using Hi.CutterLocations;
using Hi.CutterLocations.ClStrips;
using Hi.Geom;
using Hi.MachiningSteps;
using Hi.Mapping;
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;

namespace Hi.Mapping;

/// <summary>
/// CSVファイルから制御装置の実時刻とそれに対応する位置、姿勢を表すクラス
/// </summary>
public class CsvNcStep : IGetFileLineIndex, IAdditionOperators<CsvNcStep, CsvNcStep, CsvNcStep>, IMultiplyOperators<CsvNcStep, double, CsvNcStep>
{
    /// <summary> CSV上の番号から1を引いた、0始まりのファイル・行番号。</summary>
    public FileLineIndex FileLineIndex { get; set; }
    /// <summary> 実時刻のタイムコード。 </summary>
    public TimeSpan ActualTimecode { get; set; }
    /// <summary>
    /// Set only when a date-time cell parses; the + and * operators build results through the
    /// constructor, so their results leave it null.
    /// </summary>
    public DateTime? ActualDateTime { get; set; }
    /// <summary>
    /// マシン座標系での位置と姿勢(XYZABC)。
    /// </summary>
    public dvec3d_t McXyzabc { get; private set; }
    /// <summary>
    /// Values of the non-reserved columns in the order of the working title list, NaN where a cell
    /// is missing or unparsable; the operators combine it by position, so both operands need the
    /// same column layout.
    /// </summary>
    public List<double> DoubleFlexList { get; set; }

    public CsvNcStep(FileLineIndex fileLineIndex, TimeSpan time, dvec3d_t mcXyzabc, List<double> doubleFlexList)
    {
        FileLineIndex = fileLineIndex;
        ActualTimecode = time;
        McXyzabc = mcXyzabc;
        DoubleFlexList = doubleFlexList;
    }

    public FileLineIndex GetFileLineIndex()
    {
        // Returns null when FileLineIndex is null instead of throwing.
        return FileLineIndex?.GetFileLineIndex();
    }
    public static CsvNcStep operator +(CsvNcStep left, CsvNcStep right)
    {
        // Adds timecodes, poses and flex values element by element and keeps the left operand's
        // file-line index; the right list must be at least as long as the left one. Together with
        // * this forms weighted sums such as a*0.75 + b*0.25, whose timecode is 0.75·ta + 0.25·tb.
        return new CsvNcStep(left.FileLineIndex, left.ActualTimecode + right.ActualTimecode, left.McXyzabc + right.McXyzabc, left.DoubleFlexList.Select((d, i) => d + right.DoubleFlexList[i]).ToList());
    }
    public static CsvNcStep operator *(CsvNcStep src, double scale)
    {
        // Scales every numeric part, including the timecode, and keeps the file-line index
        // unchanged.
        return new CsvNcStep(src.FileLineIndex, src.ActualTimecode * scale, src.McXyzabc * scale, src.DoubleFlexList.Select(d => d * scale).ToList());
    }
    /// <summary>
    /// Machiningファイルに単体のCSVファイルをマップさせる関数
    /// </summary>
    public static void MapSingleByCsvFile(
        ClStrip clStrip,
        string baseDirectory,
        string relFile,
        IProgress<IMessage> messageProgress,
        Func<DateTime, TimeSpan> toTimecode = null,
        MapSingleCsvConfig csvConfig = null)
    {
        // Passes no step-variable host, so reserved column names are not filtered out and Register
        // does nothing; values are still written through the machining service.
        MapSingleByCsvFile(clStrip, baseDirectory, relFile, messageProgress, toTimecode, csvConfig, null);
    }

    public static void MapSingleByCsvFile(
        ClStrip clStrip,
        string baseDirectory,
        string relFile,
        IProgress<IMessage> messageProgress,
        Func<DateTime, TimeSpan> toTimecode,
        MapSingleCsvConfig csvConfig,
        IStepPropertyAccessHost stepVariableHost)
    {
        // A null config means every column name comes from the built-in mapping titles.
        if (csvConfig == null)
        {
            csvConfig = new MapSingleCsvConfig();
        }

        // Each column name is chosen by FirstNonBlank from the configured tag and the built-in
        // mapping title.
        var fileNoTag = MapSingleCsvConfig.FirstNonBlank(csvConfig.FileNoTag, FileLineIndex.FileIndexMappingTitle);
        var lineNoTag = MapSingleCsvConfig.FirstNonBlank(csvConfig.LineNoTag, FileLineIndex.LineIndexMappingTitle);
        var actualTimecodeTag = MapSingleCsvConfig.FirstNonBlank(csvConfig.ActualTimecodeTag, CsvNcStepMappingTitle.ActualTimecodeMappingTitle);
        var actualDateTimeTag = MapSingleCsvConfig.FirstNonBlank(csvConfig.ActualDateTimeTag, CsvNcStepMappingTitle.ActualDateTimeMappingTitle);
        var actualTimeTag = MapSingleCsvConfig.FirstNonBlank(csvConfig.ActualTimeTag, CsvMappingTitle.ActualTimeMappingTitle);
        var simTimeCandidates = csvConfig.GetSimTimeCandidates();
        var mcTag = MapSingleCsvConfig.FirstNonBlank(csvConfig.MachineCoordinatePrefix, CsvNcStepMappingTitle.McXyzabcMappingPrefix);

        var csv = new CsvInputKit();
        if (baseDirectory == null) throw new System.ArgumentNullException(nameof(baseDirectory));
        // Only the header is read here; the loop below opens the file again and skips this line.
        // An empty file yields null and is rejected.
        string titleLine = System.IO.File.ReadLines(PathPolicy.Current.Resolve(baseDirectory, relFile, PathAccess.ValueNcMap)).FirstOrDefault();
        if (titleLine == null)
            throw new InvalidDataException("Csv file lines must be one row or more. at " + relFile);

        csv.TitleLine = titleLine;
        // Working copy of the header: reserved names are removed from it, and what remains defines
        // the flex columns and their index order in DoubleFlexList.
        var titleList = csv.TitleList.ToList();

        // File and line columns are mandatory. List.Remove drops only the first occurrence, so a
        // duplicated header name leaves one copy among the flex columns.
        if (!titleList.Remove(fileNoTag)) throw new InvalidDataException("Titile not found. " + fileNoTag);
        if (!titleList.Remove(lineNoTag)) throw new InvalidDataException("Titile not found. " + lineNoTag);

        // 時刻列の解決。この三者は時刻列として解釈されるが、重複してもエラーとはしない
        // （重複時は actualTimecodeTag > actualTimeTag > simTimeTag の順に優先する）。
        // 解釈されなかった重複名を Titile[] に出さないよう、まずこれらの存在を記録する。
        var hasActualTimecodeTag = csv.TitleList.Contains(actualTimecodeTag);
        var hasActualTimeTag = csv.TitleList.Contains(actualTimeTag);

        // Any one of the simulation-time candidate names is enough to count as a time source.
        var hasSimTimeTag = simTimeCandidates.Any(t => csv.TitleList.Contains(t));

        // These removals ignore their result because each time column, and the date-time column,
        // is optional on its own.
        titleList.Remove(actualTimecodeTag);
        titleList.Remove(actualDateTimeTag);
        titleList.Remove(actualTimeTag);
        foreach (var candidate in simTimeCandidates)
        {
            titleList.Remove(candidate);
        }

        // At least one of the three time sources must be present in the header, otherwise no row
        // could get a time.
        if (!hasActualTimecodeTag && !hasActualTimeTag && !hasSimTimeTag)
            throw new InvalidDataException("Titile not found." + $"{actualTimecodeTag} or {actualTimeTag} or {simTimeCandidates[0]}");

        // The six pose columns are optional; any that are missing stay NaN in EntryCsv.
        titleList.Remove(mcTag + "X");
        titleList.Remove(mcTag + "Y");
        titleList.Remove(mcTag + "Z");
        titleList.Remove(mcTag + "A");
        titleList.Remove(mcTag + "B");
        titleList.Remove(mcTag + "C");

        // Reserved-name filtering only runs when a host is given, so without one those columns are
        // mapped like any other.
        if (stepVariableHost != null)
        {
            // 制御装置由来の Read 専用ステップ変数 M(MC_JAX_ACTUAL ...) 等の予約名の列はマップしない。
            var (kept, skipped) = MappedStepColumns.Split(titleList);
            titleList = kept;
            if (skipped.Count > 0)
            {
                var names = MappedStepColumns.Describe(skipped);
                MessageUtil.SystemMessageFmt(messageProgress, "StepVariable", $"{skipped.Count} Step variables M are not mapped (they are compiler reserved names, handled by NcVarToParamMaps): {relFile}: {names}");
            }
        }

        // Snapshot of the steps; entries may be null, and a position in this list is the step
        // index used in every write.
        var stepList = clStrip.StripPosesThreadSafeSelect(x => x.MachiningStep).ToList();
        // Passed to GetIndexSegment as the start of each search and moved to the end of each
        // matched segment.
        var stepInit = 0;
        // Host of the first step that has one; when none does, FlushStepWrites still clears the
        // buffer without writing anything.
        var machiningService = stepList.Find(x => x?.Host != null)?.Host;
        var stepWrites = new List<StepVariableWrite>();
        void FlushStepWrites()
        {
            if (stepWrites.Count == 0)
            {
                return;
            }

            machiningService?.WriteStepVariables(stepWrites);
            stepWrites.Clear();
        }
        MessageUtil.SystemProgress(messageProgress, "UpdateStep", "CutterLocation.Update");
        var readLines = 0;

        var stepCount = stepList.Count;
        var n = 0;
        // Enumerable.GroupBy reads and parses the whole file before yielding its first group, so
        // all read-progress messages come before any step is updated; groups follow the order in
        // which their keys first appear.
        foreach (var group in PathPolicy.Current.ReadLinesConfirmed(PathPolicy.Current.Resolve(baseDirectory, relFile, PathAccess.ValueNcMap)).Skip(1).Select(line => EntryCsv(line, csv, fileNoTag, lineNoTag, actualTimecodeTag, actualDateTimeTag, toTimecode, simTimeCandidates, titleList, mcTag)).GroupBy(entry => entry.Item1))
        {
            // Finds the run of steps whose source sentence begins at the group's file-line index;
            // null steps or commands give a null key.
            var segment = IndexSegment.GetIndexSegment(stepList, stepInit, group.Key, d => d?.SourceCommand?.GetSentence().FirstIndexedFileLine?.GetFileLineIndex(), new FileLineIndex(0, 0));
            // A group with no matching steps is dropped, and stepInit stays where it was.
            if (segment.Length == 0)
            {
                continue;
            }

            stepInit = segment.end;
            var cncStepListByFileLineMapping = group.Select(x => x.Item2).ToList();
            var firstTime = cncStepListByFileLineMapping.First().ActualTimecode;
            var lastTime = cncStepListByFileLineMapping.Last().ActualTimecode;

            for (int i = segment.begin; i < segment.end; i++)
            {
                var r = 1.0;
                // r runs from 0 at the first step to 1 at the last; for a segment starting at 10
                // with length 5, step 12 gets r = 2/4 = 0.5. A single-step segment uses r = 1, so
                // it takes the group's last time.
                if (segment.Length > 1) r = (double)(i - segment.begin) / ((double)(segment.Length - 1));
                var interpolatedTime = MathUtil.Interpolate(firstTime, lastTime, r);

                // The row whose flex values are written is picked from the group's rows by
                // comparing times in seconds.
                var hitCncStep = ListUtil.GetInterpolatedValue(cncStepListByFileLineMapping,
                        interpolatedTime.TotalSeconds, 
                        d => d.ActualTimecode.TotalSeconds);

                var step = stepList[i];
                if (step != null)
                {
                    // IsInterpolated is false at r = 0 and r = 1, so the first and last steps of a
                    // segment, and any single step, are not marked.
                    step.ActualTime = new StepActualTime()
                    {
                        Timecode = interpolatedTime,
                        IsInterpolated = r > 0 && r < 1,
                    };
                    for (int j = 0; j < titleList.Count; j++)
                    {
                        // Index j matches titleList to DoubleFlexList because both were built from
                        // the same list in EntryCsv.
                        stepWrites.Add(new StepVariableWrite(i, titleList[j], hitCncStep.DoubleFlexList[j]));
                    }

                    // Writes are sent in batches of 4096 to keep the buffer bounded.
                    if (stepWrites.Count >= 4096)
                    {
                        FlushStepWrites();
                    }

                }

            }

            // Counts groups, not lines, so progress appears once every 100000 file-line groups.
            if (++n % 100000 == 0)
            {
                MessageUtil.SystemProgressFmt(messageProgress, "UpdateStep", $"Checked Index {segment.end}/{stepCount}");
            }

        }

        // Sends the remainder that never reached a full batch.
        FlushStepWrites();

        // Registration follows the writes; with a null host it returns at once.
        MappedStepColumns.Register(stepVariableHost, titleList);

        MessageUtil.SystemProgress(messageProgress, "UpdateStep", "mapped cnc step");


        static FileLineIndex GetFileLineIndex(Dictionary<string,string> csvDictionary, string filoTag, string lineNoTag)
        {
            return new FileLineIndex(XmlConvert.ToInt32(csvDictionary[filoTag]) - 1, XmlConvert.ToInt32(csvDictionary[lineNoTag]) - 1);
        }
        static bool TryParseTimeSpan(string val, out TimeSpan span)
        {
            // Invariant culture makes "01:02:03.5" parse the same under any locale; a null string
            // returns false, which the actual-time branch relies on.
            return TimeSpan.TryParse(val, CultureInfo.InvariantCulture, out span);
        }

        static bool TryParseDateTime(string val, out DateTime span)
        {
            // RoundtripKind keeps the kind given by a trailing "Z" or an offset, and
            // AllowWhiteSpaces accepts padded cells.
            return DateTime.TryParse(val, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces | DateTimeStyles.RoundtripKind, out span);
        }

        (FileLineIndex, CsvNcStep) EntryCsv(
            string line,
            CsvInputKit kit,
            string fileNoTag,
            string lineNoTag,
            string actualTimecodeTag,
            string actualDateTimeTag,
            Func<DateTime, TimeSpan> toTimecode,
            IReadOnlyList<string> simTimeCandidates,
            List<string> titleList,
            string mcTag)
        {
            // Time sources are tried in order: timecode, then actual time as a span or date-time,
            // then simulation time. Underscores become colons first, so "12_30_05" parses as
            // 12:30:05.
            var dic = kit.GetCsvDictionary(line);
            var index = GetFileLineIndex(dic, fileNoTag, lineNoTag);

            DateTime? actualDateTime = null;
            TimeSpan actualTimecode;
            // A date-time cell is read only together with a valid timecode; if the timecode cell
            // fails to parse, the row falls through to the other sources.
            if (hasActualTimecodeTag && TryParseTimeSpan(dic[actualTimecodeTag].Replace("_", ":"), out actualTimecode))
            {
                if (dic.TryGetValue(actualDateTimeTag, out var dt) && TryParseDateTime(dt.Replace("_", ":"), out DateTime actualTime))
                {
                    actualDateTime = actualTime;
                }
            }
            else
            {
                // Null when there is no actual-time column, which makes the span parse fail and
                // moves on to the date-time or simulation-time cells.
                var actualTimeText = hasActualTimeTag ? dic[actualTimeTag].Replace("_", ":") : null;
                if (!TryParseTimeSpan(actualTimeText, out actualTimecode))
                {
                    // A date-time is accepted only when a converter is supplied; it fills both the
                    // date-time and the timecode.
                    if (toTimecode != null && TryParseDateTime(actualTimeText, out var realTime))
                    {
                        actualDateTime = realTime;
                        actualTimecode = toTimecode(realTime);
                    }
                    else if (!TryParseTimeSpan(MappingUtil.GetSimTimeCell(dic, simTimeCandidates), out actualTimecode))
                        throw new InvalidDataException("コードもしくはシミュレーション開始からの時間情報がありません。" + $"{actualTimecodeTag} or {actualTimeTag} or {simTimeCandidates[0]}");
                }
            }

            // Flex values never throw: missing or bad cells become NaN.
            var tcList = titleList.Select(d => TryGetDouble(dic, d)).ToList();
            // Starts fully NaN; the loop pairs X with A, Y with B and Z with C and overwrites only
            // the columns present.
            var mcXyzabc = dvec3d_t.NaN;
            for (int i = 0; i < 3; i++)
            {
                if (dic.TryGetValue($"{mcTag}{(char)('X' + i)}", out var pointText))
                {
                    // Unlike the flex columns, a malformed pose value throws here.
                    mcXyzabc.Point[i] = XmlConvert.ToDouble(pointText);
                }
                if (dic.TryGetValue($"{mcTag}{(char)('A' + i)}", out var normalText))
                {
                    mcXyzabc.Normal[i] = XmlConvert.ToDouble(normalText);
                }
            }
            var actualCncStep = new CsvNcStep(index, actualTimecode, mcXyzabc, tcList)
            {
                ActualDateTime = actualDateTime
            };
            static double TryGetDouble(Dictionary<string, string> d, string t)
            {
                try
                {
                    // Any failure, either a missing key or text that is not a number, falls to the
                    // catch.
                    return XmlConvert.ToDouble(d[t]);
                }
                catch
                {
                    return double.NaN;
                }
            }
            // readLines lives in the enclosing method, so it counts rows across the whole file.
            if (++readLines % 100000 == 0)
            {
                MessageUtil.SystemProgressFmt(messageProgress, "Read", $"Readed {readLines} Lines");
            }

            return (index, actualCncStep);
        }
    }
}
