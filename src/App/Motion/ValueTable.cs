/*
 * Keeps per-index numbers in three parallel arrays of equal length: the value, whether it is set,
 * and whether it is fixed.
 */
using System;

namespace App.Motion;

internal sealed class ValueTable
{
    private readonly double[] values;
    private readonly bool[] hasValues;
    private readonly bool[] fixedFlags;

    internal ValueTable(int count)
    {
        values = new double[count];
        // Every slot starts as NaN with both flags false.
        Array.Fill(GetValues(), double.NaN);
        hasValues = new bool[count];
        fixedFlags = new bool[count];
    }

    internal double[] GetValues()
    {
        return values;
    }

    internal bool[] GetHasValues()
    {
        return hasValues;
    }

    internal bool[] GetFixedFlags()
    {
        return fixedFlags;
    }

    internal void SetValue(int index, double value, bool hasValue, bool isFixed = false)
    {
        // The uint cast turns a negative index into a large one, so this single check drops writes
        // past either end.
        if ((uint)index >= (uint)GetValues().Length)
        {
            return;
        }

        GetValues()[index] = value;
        GetHasValues()[index] = hasValue;
        // isFixed defaults to false, so a call that omits it clears an earlier fixed flag.
        GetFixedFlags()[index] = isFixed;
    }
}
