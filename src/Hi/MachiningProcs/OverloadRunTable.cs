/*
 * Records runs of overloaded steps and lets other threads look them up without locks. RecordStep
 * grows one open run while steps outside the simulation phase have a ratio above 1.0, and it
 * closes the run on the first step that does not. CloseOpen can also close it directly. Closed
 * runs are appended to a growable array whose count is published last. TryGet checks the open run
 * before it binary-searches the closed ones. Writes take no lock, so RecordStep and CloseOpen must
 * not overlap.
 */
using System;
using System.Threading;
using static Hi.MachiningProcs.OverloadRunTable;

namespace Hi.MachiningProcs;

/// <summary>
///   过载区间执行表。记录按 First 升序排列且区间不相交，只读二分查找因此可以无锁并发进行。
/// </summary>
public sealed class OverloadRunTable
{
    private int closedCount;

    private Run[] closedRuns = new Run[16];

    private OpenRun open;

    public readonly record struct Run
    {
        public Run(int First, int Last, double Revolutions, double PeakRatio)
        {
            this.First = First;
            this.Last = Last;
            this.Revolutions = Revolutions;
            this.PeakRatio = PeakRatio;
        }

        public int First { get; init; }

        public int Last { get; init; }

        public double Revolutions { get; init; }

        public double PeakRatio { get; init; }

        public void Deconstruct(out int First, out int Last, out double Revolutions, out double PeakRatio)
        {
            First = this.First;
            Last = this.Last;
            Revolutions = this.Revolutions;
            PeakRatio = this.PeakRatio;
        }
    }

    private sealed record OpenRun(int First, int Last, double Revolutions, double PeakRatio)
    {
        public int First { get; set; } = First;
        public int Last { get; set; } = Last;
        public double Revolutions { get; set; } = Revolutions;
        public double PeakRatio { get; set; } = PeakRatio;

        public Run ToRun() => new Run(this.First, this.Last, this.Revolutions, this.PeakRatio);
    }

    /// <summary>
    ///   已结束的过载区间数。
    /// </summary>
    public int ClosedCount => Volatile.Read(in this.closedCount);

    /// <summary>
    ///   读取第 <paramref name="index"/> 个已结束的过载区间（按 First 升序）。
    /// </summary>
    public Run GetClosed(int index)
    {
        int count = Volatile.Read(in this.closedCount);
        Run[] array = Volatile.Read(in this.closedRuns);
        // The uint cast also rejects negative indexes, since -1 becomes larger than any count.
        if ((uint)index >= (uint)Math.Min(count, array.Length))
            throw new ArgumentOutOfRangeException(App.Localization.StringTable.IndexArgumentName());
        return array[index];
    }

    /// <summary>
    ///   正在生成的过载区间；已结束或尚未出现过载时为 <c>null</c>。
    /// </summary>
    public Run? Open => Volatile.Read(in this.open)?.ToRun();

    /// <summary>
    ///   以无锁的 O(log n) 二分查找读取含有 <paramref name="stepIndex"/> 的过载区间。
    /// </summary>
    public bool TryGet(int stepIndex, out Run run)
    {
        // The open run is checked first because it is not in the closed array until it is
        // committed.
        OpenRun open = Volatile.Read(in this.open);
        if (open != null && stepIndex >= open.First && stepIndex <= open.Last)
        {
            run = open.ToRun();
            return true;
        }

        int closedCount = Volatile.Read(in this.closedCount);
        Run[] closedRuns = Volatile.Read(in this.closedRuns);
        if (closedCount > closedRuns.Length)
            closedCount = closedRuns.Length;
        // Finds the last run whose First is at or below stepIndex, then tests its Last. With runs
        // 2..4 and 8..9, step 6 lands on 2..4 but fails because 4 < 6, while step 8 matches 8..9.
        int low = 0, high = closedCount - 1, hit = -1;
        while (low <= high)
        {
            int mid = (low + high) >> 1;
            if (closedRuns[mid].First <= stepIndex)
            {
                hit = mid;
                low = mid + 1;
            }
            else
                high = mid - 1;
        }

        if (hit >= 0 && closedRuns[hit].Last >= stepIndex)
        {
            run = closedRuns[hit];
            return true;
        }

        run = default;
        return false;
    }

    internal bool RecordStep(int stepIndex, double peakRatio, double revolutions, bool simulationPhase, out int closedFirst, out int closedLast)
    {
        if (!simulationPhase && peakRatio > 1.0)
        {
            OpenRun open = this.open;
            // Each update publishes a new OpenRun instead of setting its properties, so a reader
            // holding the old reference still sees consistent values. The run keeps its First,
            // takes stepIndex as Last, sums revolutions and keeps the higher peak.
            Volatile.Write(ref this.open, open == null
                ? new OpenRun(stepIndex, stepIndex, revolutions, peakRatio)
                : new OpenRun(open.First, stepIndex, open.Revolutions + revolutions, Math.Max(open.PeakRatio, peakRatio)));
            closedFirst = closedLast = 0;
            return false;
        }

        // A step in the simulation phase, or one at ratio 1.0 or below, ends the open run.
        return this.CloseOpen(out closedFirst, out closedLast);
    }

    internal bool CloseOpen(out int closedFirst, out int closedLast)
    {
        OpenRun open = this.open;
        if (open == null)
        {
            closedFirst = closedLast = 0;
            return false;
        }

        Run run = open.ToRun();
        this.Commit(in run);
        // Commit runs before open is cleared, so a reader that sees null already sees the
        // committed run.
        Volatile.Write(ref this.open, null);
        closedFirst = open.First;
        // The reported end is exclusive: a run over steps 10 to 12 gives 10 and 13.
        closedLast = open.Last + 1;
        return true;
    }

    private void Commit(in Run run)
    {
        Run[] array = this.closedRuns;
        int count = this.closedCount;
        if (count == array.Length)
        {
            Run[] larger = new Run[array.Length * 2];
            Array.Copy(array, larger, count);
            // The larger array is published before the count rises, so a reader that sees the new
            // count also reads an array that holds the new entry.
            Volatile.Write(ref this.closedRuns, larger);
            array = larger;
        }

        // Runs are appended without sorting, so they stay in First order only if steps are
        // recorded in ascending order.
        array[count] = run;
        Volatile.Write(ref this.closedCount, count + 1);
    }
}
