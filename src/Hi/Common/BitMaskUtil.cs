namespace Hi.Common;

/// <summary>Bit mask helpers.</summary>
public static class BitMaskUtil
{
    /// <summary>Returns <paramref name="bits"/> with the bits of <paramref name="mask"/> set or cleared.</summary>
    public static int SetMask(this int bits, int mask, bool value) => value ? bits | mask : bits & ~mask;
}
