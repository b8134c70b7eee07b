/*
 * Holds an immutable summary of one cut (whether material was touched, a milling-force tag byte,
 * cutting depth and width in millimetres, and material removal rate) and round-trips it through a
 * binary stream. WriteBin writes a version byte and then the fields in a fixed order. The reader
 * constructor reads them back in that same order and rejects any version other than WireVersion
 * and any tag above 2. IsSameAs compares the doubles by bit pattern, so records that hold NaN can
 * still match.
 */
using System;
using System.IO;
using Hi.Common;
using Hi.Geom;

namespace Hi.MachiningSteps;

/// <summary>
/// Compact milling brief: touch state, cutting dimensions, and final MRR.
/// </summary>
public readonly struct SubstractionBrief : IWriteBin
{
  /// <summary>Self-describing binary record version.</summary>
  public const byte WireVersion = 2;
  private readonly bool IsTouched_;
  private readonly byte MillingForceBriefTag_;
  private readonly double CuttingDepth_mm_;
  private readonly double CuttingWidth_mm_;
  private readonly double Mrr_mm3ds_;

  public bool IsTouched => IsTouched_;

  public byte MillingForceBriefTag => MillingForceBriefTag_;

  /// <summary>
  /// Tag 0 means there is no brief; the reader constructor accepts only 0, 1 or 2.
  /// </summary>
  public bool HasMillingForceBrief => MillingForceBriefTag_ != 0;

  public double CuttingDepth_mm => CuttingDepth_mm_;

  public double CuttingWidth_mm => CuttingWidth_mm_;

  public double Mrr_mm3ds => Mrr_mm3ds_;

  internal SubstractionBrief(
    bool isTouched,
    byte tag,
    double cuttingDepth_mm,
    double cuttingWidth_mm,
    double mrr_mm3ds)
  {
    IsTouched_ = isTouched;
    MillingForceBriefTag_ = tag;
    CuttingDepth_mm_ = cuttingDepth_mm;
    CuttingWidth_mm_ = cuttingWidth_mm;
    Mrr_mm3ds_ = mrr_mm3ds;
  }

  internal SubstractionBrief WithMillingForceTag(byte tag)
    => new(IsTouched, tag, CuttingDepth_mm, CuttingWidth_mm, Mrr_mm3ds);

  /// <summary>Record with no touched cut.</summary>
  public static SubstractionBrief None
    => new(isTouched: false, tag: 0, 0.0, 0.0, double.NaN);

  /// <summary>
  /// Yields the Z extent of the box, or 0 when the box is null or is a reversed-pole box.
  /// </summary>
  internal static double GetBoxHeight(box3d_t? box)
    => box is { IsReversedPoleBox: false } value ? value.Dim.Z : 0.0;

  /// <inheritdoc/>
  public void WriteBin(BinaryWriter writer)
  {
    // The reader constructor reads these values in exactly this order, so the two must change
    // together.
    writer.Write(WireVersion);
    writer.Write(IsTouched);
    writer.Write(MillingForceBriefTag);
    writer.Write(CuttingDepth_mm);
    writer.Write(CuttingWidth_mm);
    writer.Write(Mrr_mm3ds);
  }

  public SubstractionBrief(BinaryReader reader)
  {
    byte version = reader.ReadByte();
    if (version != WireVersion)
    {
      throw new InvalidDataException(
        $"SubstractionBrief WireVersion is {version}; expected {WireVersion}.");
    }

    IsTouched_ = reader.ReadBoolean();
    byte briefTag = reader.ReadByte();
    if (briefTag > 2)
    {
      throw new InvalidDataException(
        $"MillingForceBrief tag is {briefTag}; expected 0, 1, or 2.");
    }

    MillingForceBriefTag_ = briefTag;
    CuttingDepth_mm_ = reader.ReadDouble();
    CuttingWidth_mm_ = reader.ReadDouble();
    Mrr_mm3ds_ = reader.ReadDouble();
  }

  internal bool IsSameAs(in SubstractionBrief other)
  {
    // Comparing bit patterns makes two None records equal even though NaN == NaN is false, while
    // 0.0 and -0.0 count as different.
    return IsTouched == other.IsTouched
      && MillingForceBriefTag == other.MillingForceBriefTag
      && BitKey(CuttingDepth_mm) == BitKey(other.CuttingDepth_mm)
      && BitKey(CuttingWidth_mm) == BitKey(other.CuttingWidth_mm)
      && BitKey(Mrr_mm3ds) == BitKey(other.Mrr_mm3ds);
  }

  private static long BitKey(double value)
    => BitConverter.DoubleToInt64Bits(value);
}
