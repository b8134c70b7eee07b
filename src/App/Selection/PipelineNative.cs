/*
 * P/Invoke bindings for a native pipeline library, plus the managed mirrors of the structs it
 * exchanges. The static constructor checks those structs against the native side before any of
 * them can be used. It checks each struct's size and each field offset, then hashes the name,
 * offset and size of every field. It compares those hashes with compiled-in constants and with
 * values reported by the native library. A handle returned by MachiningPipelineNew is then passed
 * as the first argument to the other entry points. Any mismatch throws, so the first use of the
 * class fails.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using App.Localization;
using App.Motion;
using Hi.Geom;

namespace App.Selection
{
    /// <summary>
    /// core.dll の PipelinedExecution 系 extern "C" API を C# から呼ぶ P/Invoke binding。
    /// </summary>
    internal static class PipelineNative
    {
        /// <summary>
        /// Number of entries in the config layout list. The static constructor also compares it
        /// with slot 4 of the native layout report.
        /// </summary>
        internal const int ConfigFieldCount = 9;
        /// <summary>
        /// Eight ints (32 bytes) followed by an eight-int IntBuffer (32 bytes) give 64.
        /// </summary>
        internal const int ConfigSize = 64;
        /// <summary>
        /// The stats layout traced below ends at 1020 + 4 = 1024, so this must change whenever
        /// StatsBlock gains, loses or resizes a field.
        /// </summary>
        internal const int StatsSize = 1024;
        /// <summary>
        /// The snapshot layout ends with Tag at 332 + 4 = 336.
        /// </summary>
        internal const int SnapshotSize = 336;
        /// <summary>
        /// Size of MillingNative.ForceStepRecord, which PipelineSnapshot embeds as Header. It is
        /// checked against the managed size and against native layout slot 3.
        /// </summary>
        internal const int ResultSize = 112;
        /// <summary>
        /// The expected HashLayout digests of the three layout lists. Renaming a layout name
        /// string, moving or resizing a field, or reordering the AddField calls changes the digest,
        /// and then this constant must be updated too.
        /// </summary>
        internal const int ConfigHash = -1886398757;
        internal const int StatsHash = -1759098360;
        internal const int SnapshotHash = 1345548608;
        internal const int ProbeSize = 120;
        internal const int ProbeMask = 3840;
        internal const int InvalidResult = -2;
        internal const int Unset = -1;
        internal const int Zero = 0;

        /// <summary>
        /// Built once by the static constructor and never replaced. Each list holds one entry per
        /// field, in declaration order, with the measured offset and size.
        /// </summary>
        private static readonly IReadOnlyList<FieldLayout> _configLayout;
        private static readonly IReadOnlyList<FieldLayout> _statsLayout;
        private static readonly IReadOnlyList<FieldLayout> _snapshotLayout;

        /// <summary>
        /// The config is passed by reference. The returned nint is the handle that every other
        /// pipeline call takes as p.
        /// </summary>
        [DllImport("core.dll", EntryPoint = "machining_pipeline__new")]
        internal static extern nint MachiningPipelineNew(in PipelineConfig config);

        [DllImport("core.dll", EntryPoint = "machining_pipeline__cancel")]
        internal static extern void MachiningPipelineCancel(nint p, int gen);

        [DllImport("core.dll", EntryPoint = "machining_pipeline__close")]
        internal static extern void MachiningPipelineClose(nint p);

        [DllImport("core.dll", EntryPoint = "machining_pipeline__drain")]
        internal static extern int MachiningPipelineDrain(nint p, int timeoutMs);

        [DllImport("core.dll", EntryPoint = "machining_pipeline__reseed")]
        internal static extern void MachiningPipelineReseed(nint p);

        /// <summary>
        /// Called twice by the static constructor. With a null array and count 0 it returns how
        /// many slots the native side reports. With an array it fills that array, and the array's
        /// slot order is the one the constructor checks.
        /// </summary>
        [DllImport("core.dll", EntryPoint = "machining_pipeline__layout")]
        internal static extern int MachiningPipelineLayout([Out] int[] offsets, int count);

        // ---- debug / observation ----
        [DllImport("core.dll", EntryPoint = "machining_pipeline__delete")]
        internal static extern void MachiningPipelineDelete(nint p);

        /// <summary>
        /// meta is filled through a pointer to a PipelineSnapshot. [Out] makes the marshaler copy
        /// the native writes back into the caller's obsTensorData array, with buffer_bytes telling
        /// the native side how much room there is.
        /// </summary>
        [DllImport("core.dll", EntryPoint = "machining_pipeline__wait_force")]
        internal static extern int MachiningPipelineWaitForce(
            nint p, int forcegen, out PipelineSnapshot meta, [Out] byte[] obsTensorData, int buffer_bytes);

        [DllImport("core.dll", EntryPoint = "machining_pipeline__wait_stage")]
        internal static extern int MachiningPipelineWaitStage(
            nint p, int gen, int stageId, int timeoutMs);

        [DllImport("core.dll", EntryPoint = "machining_pipeline__poll_completed")]
        internal static extern int MachiningPipelinePollCompleted(
            nint p, int gen, out PipelineSnapshot meta);

        /// <summary>
        /// Uses the same caller-supplied buffer pattern as WaitForce, with [Out] copy-back and
        /// buffer_bytes as the capacity.
        /// </summary>
        [DllImport("core.dll", EntryPoint = "machining_pipeline__get_luggage_bytes")]
        internal static extern int MachiningPipelineGetLuggageBytes(
            nint p, int gen, int luggage_id, [Out] byte[] out_bytes, int buffer_bytes);

        [DllImport("core.dll", EntryPoint = "machining_pipeline__queued_count")]
        internal static extern int MachiningPipelineQueuedCount(nint p, int gen);

        [DllImport("core.dll", EntryPoint = "machining_pipeline__running_count")]
        internal static extern int MachiningPipelineRunningCount(nint p, int gen);

        [DllImport("core.dll", EntryPoint = "machining_pipeline__completed_count")]
        internal static extern int MachiningPipelineCompletedCount(nint p);

        [DllImport("core.dll", EntryPoint = "machining_pipeline__cancelled_count")]
        internal static extern int MachiningPipelineCancelledCount(nint p);

        [DllImport("core.dll", EntryPoint = "machining_pipeline__worker_count")]
        internal static extern int MachiningPipelineWorkerCount(nint p, int wid);

        [DllImport("core.dll", EntryPoint = "machining_pipeline__owned_count")]
        internal static extern int MachiningPipelineOwnedCount(nint p, int owner);

        // ---- park / fault injection ----
        [DllImport("core.dll", EntryPoint = "machining_pipeline__parked")]
        internal static extern int MachiningPipelineParked(nint p);

        [DllImport("core.dll", EntryPoint = "machining_pipeline__park_before")]
        internal static extern void MachiningPipelineParkBefore(nint p, int type, int lid, int frame);

        [DllImport("core.dll", EntryPoint = "machining_pipeline__unpark")]
        internal static extern void MachiningPipelineUnpark(nint p);

        [DllImport("core.dll", EntryPoint = "machining_pipeline__inject_fault_before")]
        internal static extern void MachiningPipelineInjectFaultBefore(
            nint p, int type, int lid, int kind, int detail);

        /// <summary>
        /// Each accessor returns the list built by the static constructor. Calling one first runs
        /// that constructor, so a layout mismatch surfaces here as a type-initialization failure.
        /// </summary>
        internal static IReadOnlyList<FieldLayout> GetConfigLayout()
        {
            return _configLayout;
        }

        internal static IReadOnlyList<FieldLayout> GetStatsLayout()
        {
            return _statsLayout;
        }

        internal static IReadOnlyList<FieldLayout> GetSnapshotLayout()
        {
            return _snapshotLayout;
        }

        /// <summary>
        /// Order matters: the sizes are checked first, then offsets are measured field by field,
        /// then the digests are computed from those measurements, and only then is the native
        /// report read. A failure at any step throws, which makes the runtime wrap the exception
        /// and leaves the type unusable for the rest of the process.
        /// </summary>
        static PipelineNative()
        {
            // Forces MillingNative's type initializer to run before ForceStepRecord, its type, is
            // measured below and embedded as Header. Any exception it throws surfaces from this
            // constructor.
            RuntimeHelpers.RunClassConstructor(typeof(MillingNative).TypeHandle);

            // Unsafe.SizeOf gives the managed size of each struct, which must equal the byte size
            // declared in the constants above.
            Require(Unsafe.SizeOf<PipelineConfig>() == ConfigSize, StringTable.CachedString1736(), ConfigSize, Unsafe.SizeOf<PipelineConfig>());
            Require(Unsafe.SizeOf<StatsBlock>() == StatsSize, StringTable.CachedString1737(), StatsSize, Unsafe.SizeOf<StatsBlock>());
            Require(Unsafe.SizeOf<PipelineSnapshot>() == SnapshotSize, StringTable.CachedString1738(), SnapshotSize, Unsafe.SizeOf<PipelineSnapshot>());
            Require(Unsafe.SizeOf<MillingNative.ForceStepRecord>() == ResultSize, StringTable.CachedString1739(), ResultSize, Unsafe.SizeOf<MillingNative.ForceStepRecord>());

            // Only the addresses of this local's fields are used. AddField measures how far each
            // field sits from the start of the struct, so the values stay default.
            PipelineConfig config = default(PipelineConfig);
            var configFields = new List<FieldLayout>(ConfigFieldCount);
            // Each expected offset is hard-coded, and AddField throws if the compiled layout
            // places the field elsewhere.
            AddField(configFields, ref config, ref config.Workers, StringTable.CachedString1740(), 0);
            AddField(configFields, ref config, ref config.QueueDepth, StringTable.CachedString1741(), 4);
            AddField(configFields, ref config, ref config.BatchSize, StringTable.CachedString1742(), 8);
            AddField(configFields, ref config, ref config.RetryLimit, StringTable.CachedString1743(), 12);
            AddField(configFields, ref config, ref config.TimeoutMs, StringTable.CachedString1744(), 16);
            AddField(configFields, ref config, ref config.PollIntervalMs, StringTable.CachedString1745(), 20);
            AddField(configFields, ref config, ref config.SeedValue, StringTable.CachedString1746(), 24);
            AddField(configFields, ref config, ref config.Flags, StringTable.CachedString1747(), 28);
            // Slots starts after the eight ints at 8 × 4 = 32. Its 32 bytes bring the struct to
            // ConfigSize.
            AddField(configFields, ref config, ref config.Slots, StringTable.CachedText256(), 32);
            _configLayout = configFields;

            StatsBlock stats = default(StatsBlock);
            // Capacity 45 matches the number of AddField calls that follow.
            var statsFields = new List<FieldLayout>(45);
            AddField(statsFields, ref stats, ref stats.ElapsedTicks, StringTable.CachedString1748(), 0);
            AddField(statsFields, ref stats, ref stats.CpuTicks, StringTable.CachedString1749(), 8);
            AddField(statsFields, ref stats, ref stats.IdleTicks, StringTable.CachedString1750(), 16);
            AddField(statsFields, ref stats, ref stats.StartTicks, StringTable.CachedString1751(), 24);
            AddField(statsFields, ref stats, ref stats.EndTicks, StringTable.CachedString1752(), 32);
            AddField(statsFields, ref stats, ref stats.LastTicks, StringTable.CachedString1753(), 40);
            AddField(statsFields, ref stats, ref stats.MinTicks, StringTable.CachedString1754(), 48);
            AddField(statsFields, ref stats, ref stats.MaxTicks, StringTable.CachedString1755(), 56);
            AddField(statsFields, ref stats, ref stats.TotalTicks, StringTable.CachedString1756(), 64);
            AddField(statsFields, ref stats, ref stats.SampleTicks, StringTable.CachedString1757(), 72);
            // Ten longs occupy 0–79. The six matrices are then spaced 128 bytes apart: 80, 208, …,
            // 720. That puts Position at 80 + 6 × 128 = 848.
            AddField(statsFields, ref stats, ref stats.Transform, StringTable.CachedString1758(), 80);
            AddField(statsFields, ref stats, ref stats.InverseTransform, StringTable.CachedString1393(), 208);
            AddField(statsFields, ref stats, ref stats.ProjectionMatrix, StringTable.CachedString1759(), 336);
            AddField(statsFields, ref stats, ref stats.ViewMatrix, StringTable.CachedString1383(), 464);
            AddField(statsFields, ref stats, ref stats.NormalMatrix, StringTable.CachedString1384(), 592);
            AddField(statsFields, ref stats, ref stats.ToolMatrix, StringTable.CachedString1760(), 720);
            AddField(statsFields, ref stats, ref stats.Position, StringTable.CachedString1761(), 848);
            // Position at 848 and Feed at 872 imply a 24-byte vector. Nine doubles then run from
            // 872 up to 944.
            AddField(statsFields, ref stats, ref stats.Feed, StringTable.CachedString1401(), 872);
            AddField(statsFields, ref stats, ref stats.Speed, StringTable.CachedString1762(), 880);
            AddField(statsFields, ref stats, ref stats.Depth, StringTable.CachedString1763(), 888);
            AddField(statsFields, ref stats, ref stats.Width, StringTable.CachedString1764(), 896);
            AddField(statsFields, ref stats, ref stats.Load, StringTable.CachedString1386(), 904);
            AddField(statsFields, ref stats, ref stats.Temperature, StringTable.CachedString1765(), 912);
            AddField(statsFields, ref stats, ref stats.Vibration, StringTable.CachedString1766(), 920);
            AddField(statsFields, ref stats, ref stats.Power, StringTable.CachedString1767(), 928);
            AddField(statsFields, ref stats, ref stats.Energy, StringTable.CachedString1768(), 936);
            // Sixteen ints start at 944 and end at 944 + 16 × 4 = 1008, where Deviation begins.
            AddField(statsFields, ref stats, ref stats.Passes, StringTable.CachedString1389(), 944);
            AddField(statsFields, ref stats, ref stats.Cycles, StringTable.CachedString1769(), 948);
            AddField(statsFields, ref stats, ref stats.Errors, StringTable.CachedString1770(), 952);
            AddField(statsFields, ref stats, ref stats.Warnings, StringTable.CachedString1771(), 956);
            AddField(statsFields, ref stats, ref stats.Accepted, StringTable.CachedString1772(), 960);
            AddField(statsFields, ref stats, ref stats.Rejected, StringTable.CachedString1773(), 964);
            AddField(statsFields, ref stats, ref stats.Skipped, StringTable.CachedString1774(), 968);
            AddField(statsFields, ref stats, ref stats.Completed, StringTable.CachedString1775(), 972);
            AddField(statsFields, ref stats, ref stats.Cancelled, StringTable.CachedString1776(), 976);
            AddField(statsFields, ref stats, ref stats.Queued, StringTable.CachedString1777(), 980);
            AddField(statsFields, ref stats, ref stats.Running, StringTable.CachedString1778(), 984);
            AddField(statsFields, ref stats, ref stats.Parked, StringTable.CachedString1779(), 988);
            AddField(statsFields, ref stats, ref stats.Owned, StringTable.CachedString1780(), 992);
            AddField(statsFields, ref stats, ref stats.Workers, StringTable.CachedString1781(), 996);
            AddField(statsFields, ref stats, ref stats.Faults, StringTable.CachedString1782(), 1000);
            AddField(statsFields, ref stats, ref stats.Resets, StringTable.CachedString1783(), 1004);
            AddField(statsFields, ref stats, ref stats.Deviation, StringTable.CachedString1784(), 1008);
            // Gen sits at 1008 + 8 = 1016 and Checksum at 1020, so the block ends exactly at
            // StatsSize.
            AddField(statsFields, ref stats, ref stats.Gen, StringTable.CachedString1785(), 1016);
            AddField(statsFields, ref stats, ref stats.Checksum, StringTable.CachedText256(), 1020);
            _statsLayout = statsFields;

            PipelineSnapshot snapshot = default(PipelineSnapshot);
            // Capacity 37 matches the number of snapshot AddField calls.
            var snapshotFields = new List<FieldLayout>(37);
            AddField(snapshotFields, ref snapshot, ref snapshot.Stamp, StringTable.CachedString1786(), 0);
            AddField(snapshotFields, ref snapshot, ref snapshot.Sequence, StringTable.CachedString1787(), 8);
            AddField(snapshotFields, ref snapshot, ref snapshot.Generation, StringTable.CachedString1788(), 16);
            AddField(snapshotFields, ref snapshot, ref snapshot.Heartbeat, StringTable.CachedString1789(), 24);
            AddField(snapshotFields, ref snapshot, ref snapshot.Deadline, StringTable.CachedString1790(), 32);
            AddField(snapshotFields, ref snapshot, ref snapshot.Cursor, StringTable.CachedString1791(), 40);
            AddField(snapshotFields, ref snapshot, ref snapshot.Mark, StringTable.CachedString1792(), 48);
            // Seven longs fill 0–55. The two 24-byte vectors then sit at 56 and 80, and three
            // doubles follow at 104, 112 and 120.
            AddField(snapshotFields, ref snapshot, ref snapshot.Origin, StringTable.CachedString1793(), 56);
            AddField(snapshotFields, ref snapshot, ref snapshot.Normal, StringTable.CachedString1794(), 80);
            AddField(snapshotFields, ref snapshot, ref snapshot.Scale, StringTable.CachedString1795(), 104);
            AddField(snapshotFields, ref snapshot, ref snapshot.Tolerance, StringTable.CachedString1796(), 112);
            AddField(snapshotFields, ref snapshot, ref snapshot.Clearance, StringTable.CachedString1797(), 120);
            // Header starts at 128 and spans ResultSize (112) bytes, so Lane lands at 240.
            AddField(snapshotFields, ref snapshot, ref snapshot.Header, StringTable.CachedString1798(), 128);
            // Twenty-four ints run from 240 to 240 + 24 × 4 = 336, which is SnapshotSize.
            AddField(snapshotFields, ref snapshot, ref snapshot.Lane, StringTable.CachedString1389(), 240);
            AddField(snapshotFields, ref snapshot, ref snapshot.Slot, StringTable.CachedString1799(), 244);
            AddField(snapshotFields, ref snapshot, ref snapshot.Index, StringTable.CachedString1800(), 248);
            AddField(snapshotFields, ref snapshot, ref snapshot.Mask, StringTable.CachedString1801(), 252);
            AddField(snapshotFields, ref snapshot, ref snapshot.Group, StringTable.CachedString1802(), 256);
            AddField(snapshotFields, ref snapshot, ref snapshot.Batch, StringTable.CachedString1803(), 260);
            AddField(snapshotFields, ref snapshot, ref snapshot.Cluster, StringTable.CachedString1769(), 264);
            AddField(snapshotFields, ref snapshot, ref snapshot.Bucket, StringTable.CachedString1804(), 268);
            AddField(snapshotFields, ref snapshot, ref snapshot.Channel, StringTable.CachedString1805(), 272);
            AddField(snapshotFields, ref snapshot, ref snapshot.Port, StringTable.CachedString1806(), 276);
            AddField(snapshotFields, ref snapshot, ref snapshot.Step, StringTable.CachedString1807(), 280);
            AddField(snapshotFields, ref snapshot, ref snapshot.Pass, StringTable.CachedString1808(), 284);
            AddField(snapshotFields, ref snapshot, ref snapshot.Tool, StringTable.CachedString1809(), 288);
            AddField(snapshotFields, ref snapshot, ref snapshot.Spindle, StringTable.CachedString1810(), 292);
            AddField(snapshotFields, ref snapshot, ref snapshot.Pocket, StringTable.CachedString1811(), 296);
            AddField(snapshotFields, ref snapshot, ref snapshot.Chain, StringTable.CachedString1812(), 300);
            AddField(snapshotFields, ref snapshot, ref snapshot.Bank, StringTable.CachedString1813(), 304);
            AddField(snapshotFields, ref snapshot, ref snapshot.Zone, StringTable.CachedString1814(), 308);
            AddField(snapshotFields, ref snapshot, ref snapshot.Sector, StringTable.CachedString1815(), 312);
            AddField(snapshotFields, ref snapshot, ref snapshot.Segment, StringTable.CachedString1816(), 316);
            AddField(snapshotFields, ref snapshot, ref snapshot.Slice, StringTable.CachedString1817(), 320);
            AddField(snapshotFields, ref snapshot, ref snapshot.Ring, StringTable.CachedString1818(), 324);
            AddField(snapshotFields, ref snapshot, ref snapshot.Rank, StringTable.CachedString1819(), 328);
            AddField(snapshotFields, ref snapshot, ref snapshot.Tag, StringTable.CachedString1820(), 332);
            _snapshotLayout = snapshotFields;

            // Digests are computed from the measured lists, not from the constants, so a single
            // changed offset or name shows up as a mismatch in both checks below.
            int configDigest = HashLayout(configFields);
            int statsDigest = HashLayout(statsFields);
            int snapshotDigest = HashLayout(snapshotFields);
            RequireEqual(StringTable.CachedString1821(), ConfigHash, configDigest);
            RequireEqual(StringTable.CachedString1822(), StatsHash, statsDigest);
            RequireEqual(StringTable.CachedString1823(), SnapshotHash, snapshotDigest);

            // Asks only for the slot count first. A count other than 8 means the native layout
            // report has a different shape, so no slot can be read reliably.
            int nativeCount = MachiningPipelineLayout(null, 0);
            if (nativeCount != 8)
            {
                throw new InvalidOperationException(
                    $"{StringTable.CachedString1824()}{nativeCount}{StringTable.CachedString1825()}{8}{StringTable.CachedString1826()}");
            }

            // Slot order: 0–3 are struct sizes, 4 is the config field count, and 5–7 are the three
            // layout digests.
            int[] nativeLayout = new int[8];
            MachiningPipelineLayout(nativeLayout, nativeLayout.Length);
            RequireEqual(StringTable.CachedString1827(), ConfigSize, nativeLayout[0]);
            RequireEqual(StringTable.CachedString1828(), StatsSize, nativeLayout[1]);
            RequireEqual(StringTable.CachedString1829(), SnapshotSize, nativeLayout[2]);
            RequireEqual(StringTable.CachedString1830(), ResultSize, nativeLayout[3]);
            RequireEqual(StringTable.CachedString1831(), ConfigFieldCount, nativeLayout[4]);
            RequireEqual(StringTable.CachedString1832(), configDigest, nativeLayout[5]);
            RequireEqual(StringTable.CachedString1833(), statsDigest, nativeLayout[6]);
            RequireEqual(StringTable.CachedString1834(), snapshotDigest, nativeLayout[7]);
            // Pins the ConfigFlags values to fixed literals, so editing any of them makes the
            // initializer throw.
            RequireEqual(StringTable.CachedString1835(), ConfigFlags.Verbose, 1);
            RequireEqual(StringTable.CachedString1836(), ConfigFlags.Trace, 2);
            RequireEqual(StringTable.CachedString1837(), ConfigFlags.Checksum, 4);
            RequireEqual(StringTable.CachedString1838(), ConfigFlags.Profile, 8);
        }

        /// <summary>
        /// Reads the native layout report and builds the managed values in the same slot order,
        /// then returns both arrays without comparing them. The caller can inspect both sides slot
        /// by slot.
        /// </summary>
        internal static (int[], int[]) ComputeLayoutDigests()
        {
            int[] nativeLayout = new int[8];
            MachiningPipelineLayout(nativeLayout, nativeLayout.Length);
            int[] expected = new int[]
            {
                ConfigSize, StatsSize, SnapshotSize, ResultSize, ConfigFieldCount,
                HashLayout(GetConfigLayout()), HashLayout(GetStatsLayout()), HashLayout(GetSnapshotLayout())
            };
            return (nativeLayout, expected);
        }

        /// <summary>
        /// 32-bit FNV-1a over every field in list order. For each field it hashes the UTF-8 name
        /// bytes, a zero byte, the offset as four little-endian bytes, and the size as four
        /// little-endian bytes.
        /// </summary>
        internal static int HashLayout(IReadOnlyList<FieldLayout> fields)
        {
            // The standard FNV-1a 32-bit offset basis.
            uint hash = 2166136261u;
            Span<byte> buffer = stackalloc byte[4];
            foreach (FieldLayout field in fields)
            {
                foreach (byte b in Encoding.UTF8.GetBytes(field.Name))
                    MixHash(ref hash, b);
                // The zero byte marks where the name ends, so a name's bytes cannot run into the
                // offset bytes that follow.
                MixHash(ref hash, 0);

                // The byte order is fixed to little-endian, so the digest does not depend on the
                // host's endianness.
                BinaryPrimitives.WriteInt32LittleEndian(buffer, field.Offset);
                foreach (byte b in buffer)
                    MixHash(ref hash, b);

                BinaryPrimitives.WriteInt32LittleEndian(buffer, field.Size);
                foreach (byte b in buffer)
                    MixHash(ref hash, b);
            }
            // The unsigned bits are reinterpreted as an int, which is why the expected digest
            // constants can be negative.
            return (int)hash;
        }

        /// <summary>
        /// Converts nanoseconds to Stopwatch ticks through a double factor, truncating toward zero.
        /// For example, with Frequency 10,000,000 the factor is 0.01, so 1,500 ns becomes 15 ticks
        /// and 99 ns becomes 0.
        /// </summary>
        internal static long NanosecondsToTicks(long nanoseconds)
        {
            return (long)(nanoseconds * (Stopwatch.Frequency / 1e9));
        }

        /// <summary>
        /// Builds the message from the caller's label, the actual value and then the expected
        /// value, joined by table strings.
        /// </summary>
        internal static void Require(bool condition, string what, int expected, int actual)
        {
            if (!condition)
            {
                throw new InvalidOperationException(
                    $"{what}{StringTable.CachedString547()}{actual}{StringTable.CachedString1839()}{expected}{StringTable.CachedText18()}");
            }
        }

        /// <summary>
        /// Each value appears twice in the message: once formatted with the table's format string
        /// and once in plain decimal.
        /// </summary>
        internal static void RequireEqual(string what, int expected, int actual)
        {
            if (expected != actual)
            {
                string format = StringTable.CachedString1841();
                throw new InvalidOperationException(
                    $"{what}{StringTable.CachedString1840()}{expected.ToString(format)}{StringTable.CachedString1451()}{expected}" +
                    $"{StringTable.CachedString1842()}{actual.ToString(format)}{StringTable.CachedString1451()}{actual}{StringTable.CachedString1843()}");
            }
        }

        /// <summary>
        /// owner and field must refer to the same struct instance, with field one of its members.
        /// Otherwise the measured distance is meaningless. The recorded size comes from
        /// Unsafe.SizeOf of the field type, which makes nested structs count as a whole.
        /// </summary>
        internal static void AddField<TStruct, TField>(List<FieldLayout> fields, ref TStruct owner, ref TField field, string name, int expectedOffset)
            where TStruct : struct
            where TField : struct
        {
            // Both references are reinterpreted as byte references, and the byte distance between
            // them is the field's offset within the struct.
            int offset = (int)Unsafe.ByteOffset(ref Unsafe.As<TStruct, byte>(ref owner), ref Unsafe.As<TField, byte>(ref field));
            if (offset != expectedOffset)
            {
                throw new InvalidOperationException(
                    $"{typeof(TStruct).Name}{StringTable.CachedText18()}{name}{StringTable.CachedText262()}{offset}{StringTable.CachedText263()}{expectedOffset}{StringTable.CachedText18()}");
            }
            fields.Add(new FieldLayout(name, offset, Unsafe.SizeOf<TField>()));
        }

        /// <summary>
        /// One FNV-1a step: XOR in the byte, then multiply by the FNV prime. The uint arithmetic
        /// wraps modulo 2^32.
        /// </summary>
        internal static void MixHash(ref uint hash, byte value)
        {
            hash ^= value;
            hash *= 16777619u;
        }

        /// <summary>
        /// One measured field: the label used in hashing, its byte offset within the owning struct,
        /// and its byte size.
        /// </summary>
        internal readonly record struct FieldLayout(string Name, int Offset, int Size);

        internal static class JobState
        {
            internal const int Idle = 0;
            internal const int Queued = 1;
            internal const int Running = 2;
            internal const int Done = 3;
        }

        /// <summary>
        /// The values are distinct single bits, so they can be combined with OR in
        /// PipelineConfig.Flags.
        /// </summary>
        internal static class ConfigFlags
        {
            internal const int Verbose = 1;
            internal const int Trace = 2;
            internal const int Checksum = 4;
            internal const int Profile = 8;
        }

        internal static class ErrorCode
        {
            internal const int Success = 0;
            internal const int Timeout = 1;
            internal const int Overflow = 2;
        }

        internal static class ProbeMode
        {
            internal const int Once = 1;
            internal const int Repeat = 2;
            internal const int Sweep = 3;
            internal const int Burst = 4;
        }

        internal static class Version2
        {
            internal const int Current = 1;
        }

        internal static class Priority
        {
            internal const int Low = 1;
            internal const int Normal = 2;
            internal const int High = 3;
            internal const int Urgent = 4;
        }

        internal static class Phase
        {
            internal const int Setup = 0;
            internal const int Cut = 1;
            internal const int Finish = 2;
            internal const int Cleanup = 3;
        }

        internal static class Toggle
        {
            internal const int Off = 0;
            internal const int On = 1;
        }

        /// <summary>
        /// Lays out eight ints back to back (32 bytes), which gives PipelineConfig.Slots its fixed
        /// size without an array reference.
        /// </summary>
        [InlineArray(8)]
        internal struct IntBuffer
        {
            private int _element0;
        }

        /// <summary>
        /// There is no layout attribute, so struct layout is sequential by default. The static
        /// constructor verifies every offset against the offsets the native side is expected to
        /// use.
        /// </summary>
        internal struct StatsBlock
        {
            public long ElapsedTicks;
            public long CpuTicks;
            public long IdleTicks;
            public long StartTicks;
            public long EndTicks;
            public long LastTicks;
            public long MinTicks;
            public long MaxTicks;
            public long TotalTicks;
            public long SampleTicks;
            public mat4d_t Transform;
            public mat4d_t InverseTransform;
            public mat4d_t ProjectionMatrix;
            public mat4d_t ViewMatrix;
            public mat4d_t NormalMatrix;
            public mat4d_t ToolMatrix;
            public vec3d_t Position;
            public double Feed;
            public double Speed;
            public double Depth;
            public double Width;
            public double Load;
            public double Temperature;
            public double Vibration;
            public double Power;
            public double Energy;
            public int Passes;
            public int Cycles;
            public int Errors;
            public int Warnings;
            public int Accepted;
            public int Rejected;
            public int Skipped;
            public int Completed;
            public int Cancelled;
            public int Queued;
            public int Running;
            public int Parked;
            public int Owned;
            public int Workers;
            public int Faults;
            public int Resets;
            public double Deviation;
            public int Gen;
            public int Checksum;
        }

        internal static class Axis
        {
            internal const int AxisX = 0;
            internal const int AxisY = 1;
            internal const int AxisZ = 2;
            internal const int AxisRotary = 3;
            internal const int AxisSpindle = 4;
        }

        internal static class SpindleMode
        {
            internal const int Stopped = 0;
            internal const int Forward = 1;
            internal const int Reverse = 2;
            internal const int Orient = 3;
            internal const int Tap = 4;
        }

        internal static class ToolKind
        {
            internal const int Drill = 0;
            internal const int Mill = 1;
            internal const int Ream = 2;
            internal const int Bore = 3;
            internal const int Thread = 4;
            internal const int Face = 5;
            internal const int Probe = 6;
        }

        internal static class Direction
        {
            internal const int Climb = 0;
            internal const int Conventional = 1;
        }

        internal static class Tier
        {
            internal const int Small = 0;
            internal const int Medium = 1;
            internal const int Large = 2;
        }

        internal static class Level
        {
            internal const int Debug = 0;
            internal const int Info = 1;
            internal const int Warn = 2;
        }

        internal static class Stage
        {
            internal const int Rough = 0;
            internal const int Semi = 1;
            internal const int Fine = 2;
        }

        internal static class Status
        {
            internal const int Ready = 0;
            internal const int Busy = 1;
            internal const int Paused = 2;
            internal const int Stalled = 3;
            internal const int Halted = 4;
            internal const int Faulted = 5;
            internal const int Recovering = 6;
            internal const int Closing = 7;
            internal const int Closed = 8;
        }

        /// <summary>
        /// Passed by reference to MachiningPipelineNew. Its layout must stay at ConfigSize bytes
        /// with ConfigFieldCount entries.
        /// </summary>
        internal struct PipelineConfig
        {
            public int Workers;
            public int QueueDepth;
            public int BatchSize;
            public int RetryLimit;
            public int TimeoutMs;
            public int PollIntervalMs;
            public int SeedValue;
            public int Flags;
            public IntBuffer Slots;
        }

        /// <summary>
        /// Filled by reference from WaitForce and PollCompleted. It embeds a full ForceStepRecord
        /// as Header.
        /// </summary>
        internal struct PipelineSnapshot
        {
            public long Stamp;
            public long Sequence;
            public long Generation;
            public long Heartbeat;
            public long Deadline;
            public long Cursor;
            public long Mark;
            public vec3d_t Origin;
            public vec3d_t Normal;
            public double Scale;
            public double Tolerance;
            public double Clearance;
            public MillingNative.ForceStepRecord Header;
            public int Lane;
            public int Slot;
            public int Index;
            public int Mask;
            public int Group;
            public int Batch;
            public int Cluster;
            public int Bucket;
            public int Channel;
            public int Port;
            public int Step;
            public int Pass;
            public int Tool;
            public int Spindle;
            public int Pocket;
            public int Chain;
            public int Bank;
            public int Zone;
            public int Sector;
            public int Segment;
            public int Slice;
            public int Ring;
            public int Rank;
            public int Tag;
        }
    }
}
