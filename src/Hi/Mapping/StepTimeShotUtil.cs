/*
 * Maps timestamped time-shots, which are read as force/acceleration rows from CSV data, onto the
 * machining steps of a cutter-location strip, keyed by strip-position index. There are two entry
 * paths. BuildStepShotDictionary spreads a range of strip positions evenly over one file time
 * section. GetStepToShotsDictionaryByActualTime instead anchors on steps that carry an actual
 * timecode and maps each span between two consecutive anchored steps. Both paths call
 * GetCycleToShotsDictionaryByPercentCycle, which asks GetCycleToTimeRangeDictionary for one time
 * window per step and then cuts the shot list into those windows, adding interpolated shots at
 * window edges. Shots whose timecode goes backward are only reported as a warning; the list is
 * never reordered.
 */
using Hi.Common;
using Hi.Common.Collections;
using Hi.Common.IO;
using Hi.Common.Messages;
using Hi.CutterLocations.ClStrips;
using Hi.Geom;
using Hi.MachiningSteps;
using Hi.Mappings;
using Hi.Parallels;
using Hi.Vibrations;

namespace Hi.Mapping;

public static class StepTimeShotUtil
{
    /// <summary>
    /// Fabric a GetTimeShotByFileDelegate Function.
    /// </summary>
    /// <param name="file">File path.</param>
    /// <param name="lineReaded">A method which will be called when a line readed.<br/>
    ///中文翻译：有行被读取时要调用的方法。</param>
    /// <param name="cancellationToken">The cancellationToken to cancel reading.<br/>
    /// 中文翻译：取消文件读取用的 cancellationToken。</param>
    /// <param name="toTimecode">A function to convert datetime to timecode.<br/>
    /// 中文翻译：将日期时间转换为时间码的函数。</param>
    /// <param name="csvConfig">Optional CSV reading config provided by the caller.
    /// <br/>
    /// 中文翻译：可选的 CSV 读取配置。</param>
    /// <returns>ITimeShot List.</returns>
    public static List<ITimeShot>? GetTimeShotByFile(
        string file,
        Action<int>? lineReaded,
        CancellationToken? cancellationToken = default,
        Func<DateTime, TimeSpan>? toTimecode = null,
        MapSeriesCsvConfig? csvConfig = null)
    {
        // The reader may return null, and null is passed straight through so callers can tell
        // "nothing read" apart from an empty list.
        var timeShots = ForceAccelShot.ReadRows(
            file,
            lineReaded,
            cancellationToken,
            toTimecode,
            csvConfig);

        // ToList<ITimeShot> builds a new list typed as the interface, which lets
        // GetTimeShotByFileDelegate hand it on unchanged.
        return timeShots == null ? null : timeShots.ToList<ITimeShot>();
    }

    /// <summary>
    /// Fabric a GetTimeShotByFileDelegate Function.
    /// </summary>
    public static List<ITimeShot>? GetTimeShotByLines(
        IEnumerable<string> fileLines,
        Action<int>? lineReaded,
        CancellationToken? cancellationToken = default,
        Func<DateTime, TimeSpan>? toTimecode = null,
        MapSeriesCsvConfig? csvConfig = null)
    {
        // Same as GetTimeShotByFile but reads from lines already in memory.
        var timeShots = ForceAccelShot.ReadRows(
            fileLines,
            lineReaded,
            cancellationToken,
            toTimecode,
            csvConfig);

        return timeShots == null ? null : timeShots.ToList<ITimeShot>();
    }

    /// <summary>
    /// Loads the whole file through the delegate and returns only the part around the section's
    /// time range. The unfiltered list is handed back through fullTimeShotList so the
    /// backward-timecode check can scan shots outside the section too.
    /// </summary>
    private static List<ITimeShot>? GetTimeShotSectionByFile(
        IFileTimeSection fileSection,
        Func<DateTime, TimeSpan>? toTimecode,
        GetTimeShotByFileDelegate getTimeShotByFile,
        out List<ITimeShot>? fullTimeShotList)
    {
        var fileTimeRange = GetSectionTimeRange(fileSection, toTimecode);

        var timeShotList = getTimeShotByFile.Invoke(fileSection.File);
        fullTimeShotList = timeShotList;

        // Both boundaries are passed as inclusive; a null list from the loader or from this call
        // makes the method return null.
        var timeShotList2 = timeShotList?.GetListByKeyBoundary(
            o => o.Timecode,
            fileTimeRange.Min,
            true,
            fileTimeRange.Max, true);
        if (timeShotList2 == null)
            return null;

        // Keeps shots up to and including the first one past the range maximum. For example, with
        // Max = 5 s and timecodes 4.9, 5.0, 5.2, 5.4, index 2 is found, so the result ends at 5.2
        // s.
        var last = timeShotList2.FindIndex(o => o.Timecode > fileTimeRange.Max);
        if (last >= 0)
            return timeShotList2.GetRange(0, last + 1);
        else
            return timeShotList2;
    }

    /// <summary>
    /// Turns any supported section kind into a timecode range. Only the DateTime-based section
    /// needs toTimecode; the other two already hold timecodes.
    /// </summary>
    internal static Range<TimeSpan> GetSectionTimeRange(
        IFileTimeSection fileSection,
        Func<DateTime, TimeSpan>? toTimecode)
    {
        Range<TimeSpan> fileTimeRange;

        switch (fileSection)
        {
            case FileTimecodeSection section:
                fileTimeRange = section.TimeRange;
                break;

            case FileTimecodeDateTimeSection section:
                fileTimeRange = new(section.BeginTimecode, section.EndTimecode);
                break;

            case FileDateTimeSection section:
                // Without a converter a DateTime section cannot be placed on the timecode axis, so
                // this is an error rather than an empty range.
                if (toTimecode == null)
                    throw new InvalidOperationException(Strings.ToTimecodeIsNullError);
                fileTimeRange = new Range<TimeSpan>(
                    toTimecode.Invoke(section.BeginDateTime),
                    toTimecode.Invoke(section.EndDateTime));
                break;

            // A null fileSection also ends up here, because type patterns do not match null; the
            // message then has no type name appended.
            default:
                throw new NotSupportedException(Strings.FileSectionTypeIsNotSupportedError + fileSection?.GetType().Name);
        }

        return fileTimeRange;
    }

    /// <summary>
    /// Maps the strip positions in stripPosSpindleCycleRange onto the file section's time span. It
    /// returns null when the loader yields no list, and also when the position range or its end
    /// steps are unusable.
    /// </summary>
    internal static Dictionary<int, List<ITimeShot>>? BuildStepShotDictionary(
        ClStrip strip,
        Range<int> stripPosSpindleCycleRange,
        CycleSamplingMode mode,
        IFileTimeSection timeShotFileTimeSection,
        Func<DateTime, TimeSpan>? toTimecode,
        GetTimeShotByFileDelegate getTimeShotByRelFileFunc,
        IProgress<IMessage>? messageProgress = null)
    {
        var timeShotList = GetTimeShotSectionByFile(
            timeShotFileTimeSection,
            toTimecode,
            getTimeShotByRelFileFunc,
            out var fullTimeShotList);
        if (timeShotList == null)
            return null;

        // The range is computed again here because GetTimeShotSectionByFile does not return it;
        // both calls give the same result for the same inputs.
        var fileTimeRange = GetSectionTimeRange(timeShotFileTimeSection, toTimecode);

        int discardedCount;
        Range<TimeSpan>? discardedTimeRange;
        var dst = GetCycleToShotsDictionaryByPercentCycle(
            strip,
            stripPosSpindleCycleRange,
            fileTimeRange,
            mode,
            timeShotList,
            out discardedCount,
            out discardedTimeRange);

        // This runs before the backward check, so the summary is reported even when no dictionary
        // was built.
        WarnDiscardedShotSummary(discardedCount, timeShotFileTimeSection.File, messageProgress);

        if (dst != null && fileTimeRange.Min <= fileTimeRange.Max)
        {
            // discardedTimeRange is the span covered by all the cycle windows. If the first window
            // starts before the section, the backward check is widened to start there so shots the
            // windows reach are still checked.
            var warningRange = (discardedTimeRange is not null &&
                discardedTimeRange.Min < fileTimeRange.Min)
                ? new Range<TimeSpan>(discardedTimeRange.Min, fileTimeRange.Max)
                : fileTimeRange;

            WarnBackwardTimecode(
                fullTimeShotList!,
                warningRange,
                timeShotFileTimeSection.File,
                messageProgress);
        }

        return dst;
    }

    /// <summary>
    /// Reports nothing when the count is zero or there is no progress sink. The count comes from
    /// the number of cycle windows that found no shot.
    /// </summary>
    private static void WarnDiscardedShotSummary(
        int discardedCount,
        string? file,
        IProgress<IMessage>? progress)
    {
        if (discardedCount <= 0)
            return;

        if (progress != null)
        {
            MessageUtil.SystemWarningFmt(
                progress,
                WarningStepTimeShot.DiscardedShot,
                $"Discarded {discardedCount} time-shot(s) outside mapped cycles in {file}");
        }
    }

    /// <summary>
    /// Scans every adjacent pair in the full list and counts drops in timecode where the pair
    /// touches fileTimeRange. It reports the count, the first drop and the largest drop in one
    /// warning.
    /// </summary>
    private static void WarnBackwardTimecode(
        List<ITimeShot> fullTimeShotList,
        Range<TimeSpan>? fileTimeRange,
        string? file,
        IProgress<IMessage>? progress)
    {
        if (progress == null || fullTimeShotList == null ||
            fileTimeRange == null || fileTimeRange.Min > fileTimeRange.Max)
            return;

        int backwardCount = 0;
        int backwardFirstIndex = -1;
        var backwardMaxDrop = TimeSpan.Zero;
        for (int i = 1; i < fullTimeShotList.Count; i++)
        {
            var prevTimecode = fullTimeShotList[i - 1].Timecode;
            var curTimecode = fullTimeShotList[i].Timecode;
            // A pair qualifies if the later shot is not after Max and the earlier one is not
            // before Min, which also catches pairs that straddle the range.
            if (curTimecode < prevTimecode &&
                curTimecode <= fileTimeRange.Max &&
                prevTimecode >= fileTimeRange.Min)
            {
                if (backwardCount++ == 0)
                    backwardFirstIndex = i;

                var dropSeconds = prevTimecode - curTimecode;
                if (dropSeconds > backwardMaxDrop)
                    backwardMaxDrop = dropSeconds;
            }
        }

        if (backwardCount == 0)
            return;

        // backwardFirstIndex is at least 1 here, so reading the previous shot is in bounds; the
        // reported line is the one-based position in the shot list.
        var firstLineOrd = backwardFirstIndex + 1;
        var firstBackwardTc = fullTimeShotList[backwardFirstIndex].Timecode;
        var prevTc = fullTimeShotList[backwardFirstIndex - 1].Timecode;

        MessageUtil.SystemWarning(
            progress,
            WarningStepTimeShot.BackwardTimecode,
            $"Detected {backwardCount} time-shot(s) whose timecode goes backward " +
            $"in {file}; first occurrence at line {firstLineOrd} (timecode backward: " +
            $"{firstBackwardTc} < previous {prevTc}); " +
            $"max drop = {backwardMaxDrop.TotalMilliseconds} ms");
    }

    /// <summary>
    /// Walks the strip in order and treats each step with an ActualTimecode as an anchor. Each pair
    /// of consecutive anchors gives one position range, and its steps are spread over the real time
    /// between the two anchors. Results are written into the caller's dictionary, and stepSection
    /// limits which keys are kept.
    /// </summary>
    public static void GetStepToShotsDictionaryByActualTime(
        ClStrip clStrip,
        CycleSamplingMode cycleSamplingMode,
        string timeShotRelFile,
        GetTimeShotByFileDelegate getTimeShotByRelFileFunc,
        IDictionary<int, List<ITimeShot>> dstStepToShotsDictionary,
        IProgress<IMessage>? messageProgress,
        CancellationToken? cancellationToken,
        Range<int>? stepSection = null)
    {
        var timeShotList = getTimeShotByRelFileFunc.Invoke(timeShotRelFile);
        if (timeShotList == null)
            return;

        MachiningStep? lastStep = null;
        var count = clStrip.StripPosesCount;
        int totalDiscarded = 0;
        Range<TimeSpan>? fileDiscardedTimeRange = null;
        for (int i = 0; i < count; i++)
        {
            // The loop stops once the previous anchor is past the section end, so anchors after
            // the section are not mapped.
            if (stepSection != null)
            {
                if (lastStep != null && lastStep.StepIndex > stepSection.Max)
                    break;
            }

            var machiningStep = clStrip.GetStripPos(i, false)?.MachiningStep;
            if (machiningStep?.ActualTimecode is not null)
            {
                if (lastStep == null)
                {
                    lastStep = machiningStep;
                }
                else
                {
                    // Anchors before the section start only move lastStep forward, so the first
                    // mapped pair can still begin just before the section.
                    if (stepSection != null && machiningStep.StepIndex < stepSection.Min)
                    {
                        lastStep = machiningStep;
                        continue;
                    }

                    // Both timecodes are non-null here, because lastStep is only ever taken from a
                    // step that passed the ActualTimecode check.
                    var cycleTimeRange = new Hi.Common.Range<TimeSpan>(
                        lastStep.ActualTimecode ?? TimeSpan.Zero,
                        machiningStep.ActualTimecode ?? TimeSpan.Zero);

                    int discarded;
                    Range<TimeSpan>? discardedTimeRange;
                    var dst0 = GetCycleToShotsDictionaryByPercentCycle(
                        clStrip,
                        new Range<int>(lastStep.StepIndex, machiningStep.StepIndex),
                        cycleTimeRange,
                        cycleSamplingMode,
                        timeShotList,
                        out discarded,
                        out discardedTimeRange);

                    // The per-pair window spans are merged into one span for the whole file; it
                    // stays null if no pair was mapped, and the backward check then does nothing.
                    totalDiscarded += discarded;
                    if (discardedTimeRange is not null)
                        fileDiscardedTimeRange = fileDiscardedTimeRange is null
                            ? discardedTimeRange
                            : new Range<TimeSpan>(
                                fileDiscardedTimeRange.Min < discardedTimeRange.Min
                                    ? fileDiscardedTimeRange.Min : discardedTimeRange.Min,
                                fileDiscardedTimeRange.Max > discardedTimeRange.Max
                                    ? fileDiscardedTimeRange.Max : discardedTimeRange.Max);

                    if (dst0 != null)
                    {
                        foreach (var item in dst0)
                        {
                            if (stepSection == null ||
                                (item.Key >= stepSection.Min && item.Key <= stepSection.Max))
                            {
                                // Neighbouring pairs share their boundary step, so the later
                                // pair's shots overwrite the earlier pair's shots for that key.
                                dstStepToShotsDictionary[item.Key] = item.Value;
                            }
                        }
                    }

                    lastStep = machiningStep;

                    // The progress check is only reached for anchored positions, so an index that
                    // is a multiple of 10000 reports only if that position has an actual timecode.
                    if (i % 10000 == 0)
                    {
                        MessageUtil.SystemProgressFmt(
                            messageProgress,
                            ProgressStepTimeShot.MappingStepTimeShot,
                            $"Mapping step and time-shot ({i}/{count})");
                    }

                    // Cancellation is checked once per mapped pair; the warnings below still run
                    // for the work done so far.
                    if (cancellationToken?.IsCancellationRequested ?? false)
                        break;
                }
            }
        }

        WarnDiscardedShotSummary(totalDiscarded, timeShotRelFile, messageProgress);
        WarnBackwardTimecode(
            timeShotList,
            fileDiscardedTimeRange,
            timeShotRelFile,
            messageProgress);
    }

    /// <summary>
    /// Gets one time window per strip position, then collects the shots inside each window. A
    /// window with no shot in it is counted in discardedCount and left out of the result. The span
    /// of all windows is returned through discardedTimeRange. beginIndex and endIndex are passed by
    /// ref and carry over from one window to the next.
    /// </summary>
    private static Dictionary<int, List<ITimeShot>>? GetCycleToShotsDictionaryByPercentCycle(
        ClStrip strip,
        Range<int> stripPosSpindleCycleRange,
        Range<TimeSpan> fileTimeRange,
        CycleSamplingMode mode,
        List<ITimeShot> timeShotList,
        out int discardedCount,
        out Hi.Common.Range<TimeSpan>? discardedTimeRange)
    {
        discardedCount = 0;
        discardedTimeRange = null;

        var dictionary0 = GetCycleToTimeRangeDictionary(
            fileTimeRange,
            strip,
            stripPosSpindleCycleRange,
            mode);
        if (dictionary0 == null)
            return null;

        var dictionary = new Dictionary<int, List<ITimeShot>>(
            stripPosSpindleCycleRange.Max - stripPosSpindleCycleRange.Min + 1);

        var beginIndex = 0;
        var endIndex = 0;
        foreach (var item in dictionary0)
        {
            var begin = item.Value.min;
            var end = item.Value.max;

            // The span grows with every window, including those later counted as discarded. It is
            // a new Range owned by this call, so changing Min and Max in place affects no other
            // object.
            if (discardedTimeRange == null)
            {
                discardedTimeRange = new Range<TimeSpan>(begin, end);
            }
            else
            {
                if (begin < discardedTimeRange.Min)
                    discardedTimeRange.Min = begin;
                if (end > discardedTimeRange.Max)
                    discardedTimeRange.Max = end;
            }

            var result = timeShotList.GetCeilIndex(
                begin,
                o => o.Timecode,
                ref beginIndex);

            // The window is empty if no shot lies at or after begin, or if the first such shot is
            // already after end.
            if (result == SearchResult.LackOfRightValue || timeShotList[beginIndex].Timecode > end)
            {
                discardedCount++;
                continue;
            }

            timeShotList.GetFloorIndex(
                end,
                o => o.Timecode,
                ref endIndex);

            var cycle = strip.GetStripPos(
                item.Key,
                false)?.MachiningStep?.SpindleCyclePeriodAtForceSpeed_s;
            var cycleSeconds = cycle ?? Double.NaN;
            // Interpolation at an edge is allowed only across a gap of at most two spindle cycles,
            // whatever the mode. For example, a 0.01 s cycle gives a 20 ms limit. If the period is
            // not finite, any gap is accepted.
            var threshold = Double.IsFinite(cycleSeconds)
                ? TimeSpan.FromSeconds(cycleSeconds * 2d)
                : TimeSpan.MaxValue;

            // The extra capacity covers the inclusive count plus up to two interpolated edge
            // shots.
            var sampleShots = new List<ITimeShot>(endIndex - beginIndex + 3);

            var beginShot = timeShotList[beginIndex];
            // Adds a shot at exactly begin. For example, with shots at 100 ms and 115 ms and begin
            // at 105 ms, the 15 ms gap is within a 20 ms limit, so a shot one third of the way is
            // prepended.
            if (beginShot.Timecode > begin && beginIndex > 0)
            {
                var prevBeginShot = timeShotList[beginIndex - 1];
                if (beginShot.Timecode - prevBeginShot.Timecode <= threshold)
                    sampleShots.Add(InterpolateShot(prevBeginShot, beginShot, begin));
            }

            sampleShots.AddRange(
                timeShotList.GetRange(beginIndex, endIndex - beginIndex + 1));

            var endShot = timeShotList[endIndex];
            // Likewise, appends a shot at exactly end, interpolated between the last shot inside
            // the window and the one after it.
            if (endShot.Timecode < end && (endIndex + 1) < timeShotList.Count)
            {
                var nextEndShot = timeShotList[endIndex + 1];
                if (nextEndShot.Timecode - endShot.Timecode <= threshold)
                    sampleShots.Add(InterpolateShot(endShot, nextEndShot, end));
            }

            dictionary.Add(item.Key, sampleShots);
        }

        return dictionary;
    }

    /// <summary>
    /// Blends two shots linearly as shot0 + (shot1 − shot0)·ratio, using the shots' own add and
    /// scale operations. Dividing two TimeSpans gives the ratio as a double.
    /// </summary>
    private static ITimeShot InterpolateShot(
        ITimeShot shot0,
        ITimeShot shot1,
        TimeSpan timecode)
    {
        double ratio = (timecode - shot0.Timecode) / (shot1.Timecode - shot0.Timecode);
        var interpolated = MathUtil.Interpolate<ITimeShot>(
            shot0,
            shot1,
            ratio,
            (a, b) => a.GetAdd(b),
            (a, scale) => a.GetScaled(scale));
        // Only ForceAccelShot carries the flag, so other shot kinds are returned unmarked.
        if (interpolated is ForceAccelShot forceAccelShot)
            forceAccelShot.IsInterpolated = true;
        return interpolated;
    }

    /// <summary>
    /// Assigns each strip position in the range a window of one spindle or flute cycle inside
    /// fileTimeRange. Window starts scale linearly with the step's program-time offset, and the
    /// last step's window ends exactly at fileTimeRange.Max. The method returns null if the range
    /// is out of bounds or either end step has no finite spindle period.
    /// </summary>
    private static Dictionary<int, Range<TimeSpan>>? GetCycleToTimeRangeDictionary(
        Range<TimeSpan> fileTimeRange,
        ClStrip strip,
        Range<int> stripPosSpindleCycleRange,
        CycleSamplingMode mode)
    {
        // The read lock is held until the method returns, so the position list is not cleared
        // while it is being indexed.
        using var _ = strip.StripPosesClearLock.ReadLock();

        if (stripPosSpindleCycleRange.Min < 0 ||
            stripPosSpindleCycleRange.Max < stripPosSpindleCycleRange.Min ||
            strip.StripPoses.Count <= stripPosSpindleCycleRange.Max)
        {
            return null;
        }

        var beginStep = strip.StripPoses[stripPosSpindleCycleRange.Min].MachiningStep;
        var endStep = strip.StripPoses[stripPosSpindleCycleRange.Max].MachiningStep;

        if (beginStep == null || endStep == null ||
            !Double.IsFinite(beginStep.SpindleCyclePeriod_s) ||
            !Double.IsFinite(endStep.SpindleCyclePeriod_s))
        {
            return null;
        }

        var dictionary = new Dictionary<int, Range<TimeSpan>>();

        // fileLength is the real duration of the section; cyclesLen is the program time from the
        // first step's start to the last step's end.
        var fileLength = fileTimeRange.Max - fileTimeRange.Min;
        var stripBeginTimecode = beginStep.MachineMotionStep.BeginTimecode;
        var cyclesLen = endStep.MachineMotionStep.EndTimecode - stripBeginTimecode;

        double endCycle_s = mode switch
        {
            CycleSamplingMode.SpindleCycle => endStep.SpindleCyclePeriodAtForceSpeed_s,
            CycleSamplingMode.FluteCycle => endStep.ToothArcDurationAtForceSpeed_s,
            _ => throw new NotImplementedException()
        };
        var endCycleTimespan = TimeSpan.FromSeconds(endCycle_s);
        // This is where the last window has to start so that it ends at the file maximum.
        var endCycleLength = fileLength - endCycleTimespan;

        // This is the program time from the first step's start to the last step's start. When it
        // is zero, only the last position gets a window, because interpolation would divide by
        // zero.
        var beginCycleLength = cyclesLen - endStep.StepDuration;
        var target = stripPosSpindleCycleRange.Min;
        if (beginCycleLength.Equals(TimeSpan.Zero))
            target = stripPosSpindleCycleRange.Max;

        while (target <= stripPosSpindleCycleRange.Max)
        {
            var step = strip.StripPoses[target].MachiningStep;
            if (step != null)
            {
                var machineMotionStep = step.MachineMotionStep;

                double cycle_s = mode switch
                {
                    CycleSamplingMode.SpindleCycle => step.SpindleCyclePeriodAtForceSpeed_s,
                    CycleSamplingMode.FluteCycle => step.ToothArcDurationAtForceSpeed_s,
                    _ => throw new NotImplementedException()
                };

                if (Double.IsFinite(cycle_s))
                {
                    var cycleTimespan = TimeSpan.FromSeconds(cycle_s);
                    var timeOffset = machineMotionStep.BeginTimecode - stripBeginTimecode;
                    TimeSpan machinBeginTimecode;
                    // The start is the file minimum plus offset / beginCycleLength ×
                    // endCycleLength. For a file from 10 s to 20 s with a 0.1 s end cycle,
                    // endCycleLength is 9.9 s. A step 2.5 s into a 5 s beginCycleLength then
                    // starts at 10 + 0.5 × 9.9 = 14.95 s.
                    if (target == stripPosSpindleCycleRange.Max)
                        machinBeginTimecode = fileTimeRange.Min + endCycleLength;
                    else
                        machinBeginTimecode = fileTimeRange.Min +
                            MathUtil.Interpolate(
                                TimeSpan.Zero,
                                endCycleLength,
                                timeOffset / beginCycleLength);

                    dictionary.Add(
                        target,
                        new(machinBeginTimecode, machinBeginTimecode + cycleTimespan));
                }
            }
            target++;
        }

        return dictionary;
    }

    /// <summary>
    /// Chooses the window length per step: a full spindle revolution or one tooth's arc at force
    /// speed. The default value 0 is not a member, and it reaches the NotImplementedException arms.
    /// </summary>
    public enum CycleSamplingMode
    {
        SpindleCycle = 1,
        FluteCycle = 2,
    }

    /// <summary>
    /// Loads time-shots for a file path, or returns null when nothing could be read; callers treat
    /// null as "no mapping".
    /// </summary>
    public delegate List<ITimeShot>? GetTimeShotByFileDelegate(string file);
}
