/*
 * Declares P/Invoke entry points into core.dll for a stepping machining processor, flute z-to-dz
 * tables and a stroke-limit check, together with sequential-layout structs that must match the
 * native memory layout byte for byte. The static constructor runs before the first use of any
 * member of the class. It throws InvalidOperationException if a struct size or a checked field
 * offset differs from the expected value, so a layout drift fails at type initialisation rather
 * than passing corrupted blocks to native code. The table helpers use a two-call pattern: ask the
 * native side for the entry count with null buffers, allocate, call again to fill, then convert
 * the pairs into a SortedList.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using App.Localization;
using Hi.Cbtr;
using Hi.Collision;
using Hi.Common;
using Hi.Geom;
using NormeTo.MachiningEquipmentUtils;
using TalvoVan;
using TalvoVan.Kinematics;
using TalvoVan.Topo;
using Hi.NcMech.Tools;
using MathNet.Numerics;

namespace App.Selection
{
    internal static class MachiningNative
    {
        /// <summary>
        /// Mirrors a 448-byte native configuration block. With 128-byte mat4d_t matrices, the
        /// checked offsets are Bounds 16, Transform 64, InverseTransform 192, Tolerance 320, Feed
        /// 344, Direction 352 and Radius 400, then the ints from FluteCount 408 up to Flags 444,
        /// ending at 448. Adding, removing or reordering a field shifts these offsets and makes the
        /// static constructor throw.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct StepConfig
        {
            public long LongSlot0;
            public long LongSlot1;
            public DoubleArray6 Bounds;
            public mat4d_t Transform;
            public mat4d_t InverseTransform;
            public double Tolerance;
            public double DoubleSlot0;
            public double DoubleSlot1;
            public double Feed;
            public dvec3d_t Direction;
            public double Radius;
            public int FluteCount;
            public int IntSlot0;
            public int IntSlot1;
            public int Mode;
            public int Index;
            public int IntSlot2;
            public int IntSlot3;
            public int IntSlot4;
            public int IntSlot5;
            public int Flags;

            /// <summary>
            /// Returns a config with FluteCount, IntSlot0, Mode, Index and Flags set to -1 and
            /// every other field zero, whereas default or a parameterless new leaves those five at
            /// 0.
            /// </summary>
            internal static StepConfig CreateDefault()
            {
                return new StepConfig()
                {
                    FluteCount = -1,
                    IntSlot0 = -1,
                    Mode = -1,
                    Index = -1,
                    Flags = -1,
                };
            }
        }

        /// <summary>
        /// InlineArray(6) makes this a fixed buffer of six longs stored inline, 48 bytes in total,
        /// which is why StepInput.Marks at offset 40 is followed by Stamp at 88.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        [InlineArray(6)]
        internal struct LongArray6
        {
            private long element;
        }
        /// <summary>
        /// Input block handed to Step, 704 bytes: five longs at 0-40, Marks at 40, Stamp 88, Speed
        /// 96, Pose 104, an embedded 448-byte StepConfig from 232 to 680, and six ints from
        /// ToolIndex at 680 to Revision at 700.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct StepInput
        {
            public long TimeA;
            public long TimeB;
            public long TimeC;
            public long TimeD;
            public long TimeE;
            public LongArray6 Marks;
            public long Stamp;
            public double Speed;
            public mat4d_t Pose;
            public StepConfig Config;
            public int ToolIndex;
            public int InputIntA;
            public int InputIntB;
            public int Phase;
            public int Step;
            public int Revision;
        }

        /// <summary>
        /// Six inline doubles, 48 bytes, used for StepConfig.Bounds, which spans offsets 16 to 64.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        [InlineArray(6)]
        internal struct DoubleArray6
        {
            private double element;
        }

        /// <summary>
        /// 640-byte segment record: four matrices fill 0-512, three 24-byte vectors sit at 512, 536
        /// and 560, and seven doubles run from ScalarA at 584 to ScalarG at 632.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct StepSegment
        {
            public mat4d_t MatA;
            public mat4d_t MatB;
            public mat4d_t MatC;
            public mat4d_t MatD;
            public vec3d_t VecA;
            public vec3d_t VecB;
            public vec3d_t VecC;
            public double ScalarA;
            public double ScalarB;
            public double ScalarC;
            public double ScalarD;
            public double ScalarE;
            public double ScalarF;
            public double ScalarG;
        }

        /// <summary>
        /// Output block written by Step. ConfigOut spans 400-848 and SegmentOut 848-1488; the last
        /// field, OutIntI at 1520, ends at 1524, so the checked size of 1528 includes 4 bytes of
        /// trailing padding that round the struct up to a multiple of 8.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct StepOutput
        {
            public dvec3d_t PointA;
            public dvec3d_t PointB;
            public dvec3d_t PointC;
            public mat4d_t Matrix;
            public mat4d_t InverseMatrix;
            public StepConfig ConfigOut;
            public StepSegment SegmentOut;
            public int OutIntA;
            public int OutIntB;
            public int OutIntC;
            public int OutIntD;
            public int OutIntE;
            public int OutIntF;
            public int OutIntG;
            public int OutIntH;
            public int OutIntI;
        }

        /// <summary>
        /// Returns a native handle as nint; every other step_proc entry point takes such a handle
        /// as its first argument.
        /// </summary>
        [DllImport("core.dll", EntryPoint = "machining_step_proc__new")]
        internal static extern nint CreateStepProc(nint p0);
        [DllImport("core.dll", EntryPoint = "machining_step_proc__delete")]
        internal static extern void DeleteStepProc(nint p0);
        [DllImport("core.dll", EntryPoint = "machining_step_proc__clear")]
        internal static extern void ClearStepProc(nint p0);
        [DllImport("core.dll", EntryPoint = "machining_step_proc__break_travelled_path")]
        internal static extern void BreakTravelledPath(nint p0);

        /// <summary>
        /// Both blocks cross the boundary by reference: the input as in, so it is not copied back,
        /// and the output as out, which native code fills.
        /// </summary>
        [DllImport("core.dll", EntryPoint = "machining_step_proc__step")]
        internal static extern void Step(nint p0, in StepInput src, out StepOutput p2);

        [DllImport("core.dll", EntryPoint = "machining_step_proc__set_flute_z")]
        internal static extern void SetFluteZ(nint p0, double[] p1, int p2);

        /// <summary>
        /// GetFluteZTable first calls this with null buffers and capacity 0 and treats the result
        /// as the entry count. It then calls it again with two arrays of that length to receive
        /// parallel values.
        /// </summary>
        [DllImport("core.dll", EntryPoint = "machining_step_proc__get_flute_z_to_dz")]
        internal static extern int GetFluteZToDz(nint p0, [Out] double[] p1, [Out] double[] p2, int p3);

        /// <summary>
        /// Follows the same count-then-fill protocol as GetFluteZToDz, with the source array and
        /// its length in front and a double passed through from GetZToDzTable.
        /// </summary>
        [DllImport("core.dll", EntryPoint = "milling_engagement_util__get_z_to_dz_list")]
        internal static extern int GetZToDzList(double[] p0, int p1, double p2, [Out] double[] p3, [Out] double[] p4, int p5);

        [DllImport("core.dll", EntryPoint = "stroke_limit__check")]
        internal static extern int CheckStrokeLimit(long[] p0, double[] p1, double[] p2, double[] p3, double p4, [Out] double[] p5, out int p6);

        /// <summary>
        /// Sizes are checked first, then selected field offsets per struct; fields that are not
        /// checked are covered only indirectly, by the neighbouring offsets and the total size.
        /// </summary>
        static MachiningNative() 
        {
            AssertCondition(
                Unsafe.SizeOf<StepConfig>() == 448, StringTable.CachedString1378(), 448);

            AssertCondition(
                Unsafe.SizeOf<StepSegment>() == 640, StringTable.CachedString1379(), 640);

            AssertCondition(
                Unsafe.SizeOf<StepInput>() == 704, StringTable.CachedString1380(), 704);

            AssertCondition(
                Unsafe.SizeOf<StepOutput>() == 1528, StringTable.CachedString1381(), 1528);

            {
                StepConfig v;

                // v must be definitely assigned before it can be passed by ref, so default is
                // stored even though only field addresses are measured.
                v = default;

                CheckFieldOffset(ref v, ref v.Bounds, StringTable.CachedString1382(), 16);
                CheckFieldOffset(ref v, ref v.Transform, StringTable.CachedString1383(), 64);
                CheckFieldOffset(ref v, ref v.InverseTransform, StringTable.CachedString1384(), 192);
                CheckFieldOffset(ref v, ref v.Tolerance, StringTable.CachedString1385(), 320);
                CheckFieldOffset(ref v, ref v.Feed, StringTable.CachedString1386(), 344);
                CheckFieldOffset(ref v, ref v.Direction, StringTable.CachedString1387(), 352);
                CheckFieldOffset(ref v, ref v.Radius, StringTable.CachedString1388(), 400);
                CheckFieldOffset(ref v, ref v.FluteCount, StringTable.CachedString1389(), 408);
                CheckFieldOffset(ref v, ref v.Mode, StringTable.CachedString1390(), 420);
                CheckFieldOffset(ref v, ref v.Index, StringTable.CachedString1391(), 424);
                CheckFieldOffset(ref v, ref v.Flags, StringTable.CachedString1392(), 444);
            }

            {
                StepSegment v;

                v = default;

                CheckFieldOffset(ref v, ref v.MatB, StringTable.CachedString1393(), 128);
                CheckFieldOffset(ref v, ref v.MatD, StringTable.CachedString1394(), 384);
                CheckFieldOffset(ref v, ref v.VecA, StringTable.CachedString1395(), 512);
                CheckFieldOffset(ref v, ref v.VecC, StringTable.CachedString1396(), 560);
                CheckFieldOffset(ref v, ref v.ScalarA, StringTable.CachedString1397(), 584);
                CheckFieldOffset(ref v, ref v.ScalarG, StringTable.CachedString1398(), 632);
            }

            {
                StepInput v;

                v = default;

                CheckFieldOffset(ref v, ref v.Marks, StringTable.CachedString1399(), 40);
                CheckFieldOffset(ref v, ref v.Stamp, StringTable.CachedString1400(), 88);
                CheckFieldOffset(ref v, ref v.Speed, StringTable.CachedString1401(), 96);
                CheckFieldOffset(ref v, ref v.Pose, StringTable.CachedString1402(), 104);
                CheckFieldOffset(ref v, ref v.Config, StringTable.CachedString1403(), 232);
                CheckFieldOffset(ref v, ref v.ToolIndex, StringTable.CachedString1391(), 680);
                CheckFieldOffset(ref v, ref v.Phase, StringTable.CachedString1404(), 692);
                CheckFieldOffset(ref v, ref v.Step, StringTable.CachedString1405(), 696);
                CheckFieldOffset(ref v, ref v.Revision, StringTable.CachedString1406(), 700);
            }

            {
                StepOutput v;

                v = default;

                CheckFieldOffset(ref v, ref v.Matrix, StringTable.CachedString1407(), 144);
                CheckFieldOffset(ref v, ref v.InverseMatrix, StringTable.CachedString1408(), 272);
                CheckFieldOffset(ref v, ref v.ConfigOut, StringTable.CachedString1409(), 400);
                CheckFieldOffset(ref v, ref v.SegmentOut, StringTable.CachedString1410(), 848);
                CheckFieldOffset(ref v, ref v.OutIntA, StringTable.CachedString1411(), 1488);
                CheckFieldOffset(ref v, ref v.OutIntI, StringTable.CachedString1412(), 1520);
            }
        }

        /// <summary>
        /// If the count is 0, the fill call is skipped and an empty list is returned. With a count
        /// of 3, both arrays get length 3 and the pairs f[i] -&gt; g[i] become three list entries.
        /// </summary>
        internal static SortedList<double, double> GetFluteZTable(nint d)
        {
            int e = GetFluteZToDz(d, (double[])null, (double[])null, 0);
            double[] f = new double[e];
            double[] g = new double[e];

            if (e > 0)
            {
                MachiningNative.GetFluteZToDz(d, f, g, e);
            }

            return ToSortedList(f, g, e);
        }

        internal static SortedList<double, double> GetZToDzTable(double[] d, double e)
        {
            // A null array is sent as a null pointer with length 0 instead of failing on d.Length.
            int f = d != null ? d.Length : 0;
            int g = GetZToDzList(d, f, e, null, null, 0);
            double[] h = new double[g];
            double[] i = new double[g];

            if (g > 0)
            {
                MachiningNative.GetZToDzList(d, f, e, h, i, g);
            }

            return ToSortedList(h, i, g);
        }

        /// <summary>
        /// Presizes the list to f. Entries come out ordered by key, whatever order the native side
        /// wrote them in, and SortedList.Add throws ArgumentException if two entries share a key.
        /// </summary>
        private static SortedList<double, double> ToSortedList(double[] d, double[] e, int f)
        {
            SortedList<double, double> g = new SortedList<double, double>(f);

            for (int h = 0; h < f; ++h)
            {
                g.Add(d[h], e[h]);
            }

            return g;
        }

        /// <summary>
        /// Throws with a message naming the struct and the expected byte count.
        /// </summary>
        internal static void AssertCondition(bool d, string e, int f)
        {
            if (!d)
            {
                throw new InvalidOperationException($"{e} size mismatch: expected {f} bytes.");
            }
        }

        /// <summary>
        /// Reinterprets both references as byte references and takes their distance, which gives
        /// the field's offset inside the struct, so e must point into d. For StepOutput.Matrix the
        /// distance is 144, because three 48-byte points precede it.
        /// </summary>
        internal static void CheckFieldOffset<TStruct, TField>(ref TStruct d, ref TField e, string f, int g)
        {
            int h = (int)Unsafe.ByteOffset(
                in Unsafe.As<TStruct, byte>(ref d),
                in Unsafe.As<TField, byte>(ref e)
            );

            if (h != g)
            {
                throw new InvalidOperationException($"{typeof(TStruct).Name}.{f} offset mismatch: actual {h}, expected {g}.");
            }
        }
    }
}
