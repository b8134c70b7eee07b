/*
 * Captures a step index and program cutter location from a ClStripPos as a value record, adds an
 * equality that compares the coordinates by raw bits, and writes its own text form.
 */
using System;
using System.Text;
using Hi.CutterLocations.ClStrips;
using Hi.Geom;

namespace Hi.MachiningSteps;

public readonly record struct
ClStripPosRecord(int StepIndex, dvec3d_t ProgramCl)
{
     public static ClStripPosRecord Of(ClStripPos pos)
     {
         // A null pos is rejected here, before any of its members are read.
         if (pos is null) throw new ArgumentNullException(nameof(pos));

         return new(pos.Index, pos.ProgramCl);
     }

     /// <summary>
     /// Each double is compared by its 64-bit pattern, so NaN values with the same bits match and
     /// 0.0 differs from -0.0, unlike ==.
     /// </summary>
     internal bool BitwiseEquals(in ClStripPosRecord other) =>
         StepIndex == other.StepIndex &&
         (Bits(ProgramCl.Point.x) == Bits(other.ProgramCl.Point.x)) &&
         (Bits(ProgramCl.Point.y) == Bits(other.ProgramCl.Point.y)) &&
         (Bits(ProgramCl.Point.z) == Bits(other.ProgramCl.Point.z)) &&
         (Bits(ProgramCl.Normal.x) == Bits(other.ProgramCl.Normal.x)) &&
         (Bits(ProgramCl.Normal.y) == Bits(other.ProgramCl.Normal.y)) &&
         (Bits(ProgramCl.Normal.z) == Bits(other.ProgramCl.Normal.z));

     static long Bits(double d) => BitConverter.DoubleToInt64Bits(d);

     public override string ToString()
     {
         var sb = new StringBuilder();

         sb.Append(nameof(ClStripPosRecord));
         sb.Append(" { ");
         // PrintMembers always returns true, which gives text such as "ClStripPosRecord {
         // StepIndex = 3, ProgramCl = ... }".
         if (PrintMembers(sb)) sb.Append(' ');
         sb.Append('}');

         return sb.ToString();
     }

     bool PrintMembers(StringBuilder sb)
     {
         sb.Append(nameof(StepIndex));
         sb.Append(" = ");
         sb.Append(StepIndex.ToString());
         sb.Append(", ");
         sb.Append(nameof(ProgramCl));
         sb.Append(" = ");
         sb.Append(ProgramCl.ToString());
         return true;
     }
}
