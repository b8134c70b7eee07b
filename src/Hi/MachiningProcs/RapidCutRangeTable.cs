/*
 * Holds inclusive step ranges appended by AddRange and answers lookups from other threads without
 * locks. Each entry is written before the count is published. A full array is copied into one
 * twice its size, and that array is published ahead of the count.
 */
using System;
using System.Threading;
using static Hi.MachiningProcs.RapidCutRangeTable;

namespace Hi.MachiningProcs;

/// <summary>
///   快速切削区间表；记录按 First 升序且区间不相交。
/// </summary>
public sealed class RapidCutRangeTable
{
    private int count;

    private Range[] ranges = new Range[8];

    public readonly record struct Range
    {
        public Range(int First, int Last)
        {
            this.First = First;
            this.Last = Last;
        }

        public int First { get; init; }

        public int Last { get; init; }

        public void Deconstruct(out int First, out int Last)
        {
            First = this.First;
            Last = this.Last;
        }
    }

    /// <summary>
    ///   快速切削区间记录总数。
    /// </summary>
    public int Count => Volatile.Read(in this.count);

    /// <summary>
    ///   读取第 <paramref name="index"/> 个快速切削区间（按 First 升序）。
    /// </summary>
    public Range Get(int index)
    {
        int count = Volatile.Read(in this.count);
        Range[] array = Volatile.Read(in this.ranges);
        // Casting to uint makes negative indexes fail the same bound check.
        if ((uint)index >= (uint)Math.Min(count, array.Length))
            throw new ArgumentOutOfRangeException(App.Localization.StringTable.IndexArgumentName());
        return array[index];
    }

    /// <summary>
    ///   以无锁的 O(log n) 二分查找判断 <paramref name="stepIndex"/> 是否落在某个快速切削区间内。
    /// </summary>
    public bool Contains(int stepIndex)
    {
        int count = Volatile.Read(in this.count);
        Range[] array = Volatile.Read(in this.ranges);
        if (count > array.Length)
            count = array.Length;
        // Picks the last range that starts at or before stepIndex. With ranges 0..3 and 7..7, step
        // 5 picks 0..3 and returns false, while step 7 returns true.
        int low = 0, high = count - 1, hit = -1;
        while (low <= high)
        {
            int mid = (low + high) >> 1;
            if (array[mid].First <= stepIndex)
            {
                hit = mid;
                low = mid + 1;
            }
            else
                high = mid - 1;
        }

        return hit >= 0 && array[hit].Last >= stepIndex;
    }

    internal void AddRange(int first, int last)
    {
        Range[] array = this.ranges;
        int count = this.count;
        // Capacity doubles from 8: the ninth range copies the existing entries into an array of
        // 16.
        if (count == array.Length)
        {
            Range[] larger = new Range[array.Length * 2];
            Array.Copy(array, larger, count);
            Volatile.Write(ref this.ranges, larger);
            array = larger;
        }

        // No sorting or overlap check is done, so callers must add ranges in ascending, disjoint
        // order for Contains to be correct.
        array[count] = new Range(first, last);
        Volatile.Write(ref this.count, count + 1);
    }
}
