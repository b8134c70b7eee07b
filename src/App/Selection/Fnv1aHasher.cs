/*
 * Hashes a sequence of typed values into one 64-bit FNV-1a value: start from Create, call the Mix
 * methods in a fixed order, then read GetHash. Each value is preceded by a one-byte type tag, so
 * the same bits from different kinds of value feed different bytes.
 */
using System;

namespace App.Selection;

/// <summary>
///   64 位 FNV-1a 增量哈希；每个值前先混入类型标记。
/// </summary>
internal struct Fnv1aHasher
{
    private const ulong OffsetBasis = 14695981039346656037UL;

    private const ulong Prime = 1099511628211UL;

    private const byte DoubleTag = 1;

    private const byte Int32Tag = 2;

    private const byte BoolTag = 3;

    private const byte StringTag = 4;

    private const byte NullTag = 5;

    private ulong hash;

    public static Fnv1aHasher Create()
    {
        // A default-constructed struct starts from zero instead of the offset basis, so hashing
        // has to start from Create.
        return new Fnv1aHasher { hash = OffsetBasis };
    }

    public readonly ulong GetHash()
    {
        return this.hash;
    }

    private void MixByte(byte value)
    {
        this.hash ^= value;
        this.hash *= Prime;
    }

    private void MixUInt64(ulong value)
    {
        for (int i = 0; i < 8; i++)
        {
            // Bytes are mixed low byte first, eight for each value.
            this.MixByte((byte)(value >> (8 * i)));
        }
    }

    public void MixDouble(double value)
    {
        this.MixByte(DoubleTag);
        this.MixUInt64((ulong)BitConverter.DoubleToInt64Bits(value));
    }

    public void MixInt32(int value)
    {
        this.MixByte(Int32Tag);
        // Casting through uint stops negative values from sign-extending: -1 mixes as 0xFFFFFFFF
        // with four zero bytes above it.
        this.MixUInt64((ulong)(uint)value);
    }

    public void MixBool(bool value)
    {
        this.MixByte(BoolTag);
        this.MixByte((byte)(value ? 1 : 0));
    }

    public void MixString(string value)
    {
        if (value == null)
        {
            this.MixNull();
            return;
        }

        this.MixByte(StringTag);
        // The length prefix keeps consecutive strings apart, so "ab" then "c" hashes differently
        // from "a" then "bc". Each char then adds its low byte, then its high byte.
        this.MixUInt64((ulong)(uint)value.Length);
        foreach (char c in value)
        {
            this.MixByte((byte)c);
            this.MixByte((byte)(c >> 8));
        }
    }

    public void MixNull()
    {
        this.MixByte(NullTag);
    }
}
