/*
 * Stores chip-truncation cells as an array sorted by the key (kind, flute, layer, division). The
 * constructor enforces this order together with each cell's chip and stock range, so lookups can
 * binary search. Lookup returns the trial chip for an absent cell and otherwise passes the
 * recorded chip and stock through Apply. ToBytes writes a fixed header followed by fixed-size
 * entries, and Parse reads the same layout. Parse then passes the cells back through the
 * constructor, so a loaded table obeys the same rules as a built one.
 */
using System;
using System.IO;
using System.Collections.Generic;
using App.Localization;

namespace Hi.MillingForces
{
    /// <summary>
    /// A single recorded chip-truncation cell: its kind, flute, layer and division keys,
    /// the recorded chip and the stock. The entries of a <see cref="ChipTruncationTable"/>
    /// are stored sorted ascending by <see cref="Kind"/>, <see cref="Flute"/>, <see cref="Layer"/>,
    /// <see cref="Division"/> so lookup is a binary search.
    /// </summary>
    /// <param name="Kind">
    /// <see cref="ChipTruncationTable.SideEdge"/> or <see cref="ChipTruncationTable.BottomEdge"/>.
    /// </param>
    /// <param name="Flute">The flute index.</param>
    /// <param name="Layer">The cutter layer index.</param>
    /// <param name="Division">The division index.</param>
    /// <param name="Chip_mm">The recorded chip.</param>
    /// <param name="Stock_mm">The stock left on the cell, below the recorded chip.</param>
    public readonly record struct ChipTruncationEntry(short Kind, short Flute, short Layer, short Division, double Chip_mm, double Stock_mm);

    /// <summary>
    /// Sparse, sorted table of chip-truncation cells. A cell absent from the table keeps
    /// its trial chip; a recorded cell yields the chip computed by <see cref="Apply"/>.
    /// </summary>
    public sealed class ChipTruncationTable
    {
        /// <summary>Serialised format version.</summary>
        public const int BytesVersion = 1;

        /// <summary>Fixed header of <see cref="ToBytes"/>: version, step index, division-number scale, entry count.</summary>
        public const int HeaderBytes = 4 + 4 + 4 + 4;

        /// <summary>One serialised entry of <see cref="ToBytes"/>: kind, flute, layer and division keys, chip and stock.</summary>
        public const int EntryBytes = 2 + 2 + 2 + 2 + 2 * sizeof(double);

        /// <summary>Cell kind: side edge.</summary>
        public const short SideEdge = 0;

        /// <summary>Cell kind: bottom edge.</summary>
        public const short BottomEdge = 1;

        /// <summary>A value below this is treated as zero and not emitted.</summary>
        public const double EmitFloor_mm = 1e-9;

        /// <summary>
        /// Not validated, and written into the serialised header as is.
        /// </summary>
        int stepIndex;

        /// <summary>Step index this table belongs to; settable after construction.</summary>
        public int StepIndex { get => stepIndex; set => stepIndex = value; }

        /// <summary>
        /// Only stored and serialised; neither lookup nor validation uses it.
        /// </summary>
        readonly int rotationDivisionNum;

        /// <summary>Rotation division number the <see cref="ChipTruncationEntry.Division"/> keys were enumerated at.</summary>
        public int RotationDivisionNum => rotationDivisionNum;

        /// <summary>
        /// A private copy filled by the constructor, so later changes to the caller's list do not
        /// reach the table.
        /// </summary>
        readonly ChipTruncationEntry[] entries;

        /// <summary>The recorded cells, ascending by their key.</summary>
        public IReadOnlyList<ChipTruncationEntry> Entries => entries;

        /// <summary>An empty table for the given step and rotation division number.</summary>
        public static ChipTruncationTable Empty(int stepIndex, int rotationDivisionNum) =>
            new ChipTruncationTable(stepIndex, rotationDivisionNum, System.Array.Empty<ChipTruncationEntry>());

        /// <summary>
        /// <paramref name="entries"/> must be ascending by the full key, unique —
        /// <see cref="TryFind"/> binary searches, and a misordered or duplicated
        /// table would return a wrong or nondeterministic chip.
        /// </summary>
        public ChipTruncationTable(int stepIndex, int rotationDivisionNum, IReadOnlyList<ChipTruncationEntry> entries)
        {
            ArgumentNullException.ThrowIfNull(entries, StringTable.GetString1128());
            // Copies while validating, so a rejected list leaves no table behind.
            var sorted = new ChipTruncationEntry[entries.Count];
            for (int q = 0; q < sorted.Length; q++)
            {
                var e = entries[q];
                // Only the two defined kinds are accepted; any other short value throws.
                if (e.Kind != ChipTruncationTable.SideEdge && e.Kind != ChipTruncationTable.BottomEdge)
                {
                    throw new ArgumentException($"{StringTable.GetString1129()}{q}{StringTable.GetString1130()}{e.Kind}{StringTable.GetString1131()}", StringTable.GetString1128());
                }

                // The chip must be positive and finite, and the stock must lie in [0, chip). A NaN
                // fails these comparisons and is rejected. For example, chip 0.05 with stock 0.02
                // passes, but chip 0.05 with stock 0.05 throws.
                if (!(e.Chip_mm > 0d && double.IsFinite(e.Chip_mm) && e.Stock_mm >= 0d && e.Stock_mm < e.Chip_mm))
                {
                    throw new ArgumentException(
                        $"{StringTable.GetString1129()}{q}{StringTable.GetString1132()}{e.Stock_mm}{StringTable.GetString1133()}{e.Chip_mm}{StringTable.GetString1134()}", StringTable.GetString1128());
                }

                // Compares against the previous accepted entry, and a result of 0 or more rejects
                // both duplicates and descents. (0,1,3,0) after (0,1,2,9) passes because layer
                // outranks division; (0,1,2,3) after itself throws.
                if (q > 0 && Compare(in sorted[q - 1], e.Kind, e.Flute, e.Layer, e.Division) >= 0)
                {
                    throw new ArgumentException($"{StringTable.GetString1129()}{q}{StringTable.GetString1135()}{q - 1}{StringTable.GetString1136()}", StringTable.GetString1128());
                }

                sorted[q] = e;
            }

            // Assigned through the property, since the backing field is the only mutable state.
            StepIndex = stepIndex;
            this.rotationDivisionNum = rotationDivisionNum;
            this.entries = sorted;
        }

        /// <summary>
        /// Lexicographic order: kind first, then flute, layer and division. It returns the sign of
        /// the entry relative to the key.
        /// </summary>
        static int Compare(in ChipTruncationEntry e, short kind, short flute, short layer, short division)
            => e.Kind != kind ? (e.Kind < kind ? -1 : 1)
             : e.Flute != flute ? (e.Flute < flute ? -1 : 1)
             : e.Layer != layer ? (e.Layer < layer ? -1 : 1)
             : e.Division != division ? (e.Division < division ? -1 : 1)
             : 0;

        /// <summary>Whether the table holds no entries; every lookup then returns the trial chip.</summary>
        public bool IsEmpty => entries.Length == 0;

        /// <summary>Binary search for the recorded cell; a key outside the short range finds nothing.</summary>
        public bool TryFind(short kind, int flute, int layer, int division,
            out double chip_mm, out double stock_mm)
        {
            // Both outputs are NaN whenever nothing is found.
            chip_mm = stock_mm = double.NaN;
            // The check comes before the casts to short below. Without it a key such as 65536
            // would wrap to 0 and match an unrelated cell. Negative keys are rejected as well.
            if (flute < 0 || flute > short.MaxValue || layer < 0 || layer > short.MaxValue
                || division < 0 || division > short.MaxValue) return false;

            // A half-open search range [lo, hi); it is empty when lo equals hi.
            int lo = 0, hi = entries.Length;
            while (lo < hi)
            {
                // Computing the midpoint this way cannot overflow the way lo + hi could.
                int mid = lo + (hi - lo) / 2;
                int d = Compare(in entries[mid], kind, (short)flute, (short)layer, (short)division);
                if (d == 0) { chip_mm = entries[mid].Chip_mm; stock_mm = entries[mid].Stock_mm; return true; }
                // An entry below the key means the match can only lie above mid.
                if (d < 0) lo = mid + 1; else hi = mid;
            }
            return false;
        }

        /// <summary>
        /// The chip of a recorded cell for a given trial chip: the stock, capped at the trial
        /// chip, plus whatever of the trial chip exceeds the recorded chip.
        /// </summary>
        public static double Apply(double chip_mm, double stock_mm, double trialChip_mm)
        {
            // Example: recorded chip 0.10 and stock 0.03 with trial 0.12 gives 0.03 + 0.02 = 0.05.
            // The same cell with trial 0.02 gives 0.02 + 0 = 0.02.
            double cut = stock_mm < trialChip_mm ? stock_mm : trialChip_mm;
            // The negated test also turns a NaN difference into 0.
            double newStock = trialChip_mm - chip_mm; if (!(newStock > 0.0)) newStock = 0.0;
            return cut + newStock;
        }

        /// <summary>Absent cell = not acted on = realised == trial (sparse sentinel).</summary>
        public double Lookup(short kind, int flute, int layer, int division, double trialChip_mm)
            => this.TryFind(kind, flute, layer, division, out double chip_mm, out double stock_mm)
                ? Apply(chip_mm, stock_mm, trialChip_mm)
                : trialChip_mm;

        /// <summary>
        /// Rebuilds a table from its serialised form. Rejects anything that is not exactly
        /// one well-formed table — wrong length, wrong version, or entries that break the
        /// sorted-and-unique order the binary search needs — instead of guessing.
        /// </summary>
        public static ChipTruncationTable Parse(byte[] bytes)
        {
            ArgumentNullException.ThrowIfNull(bytes, StringTable.GetString1137());

            // Makes sure the four header integers can be read before any parsing.
            if (bytes.Length < HeaderBytes)
            {
                throw new InvalidDataException($"{StringTable.GetString1138()}{bytes.Length}{StringTable.GetString1139()}");
            }

            int at = 0;
            // The version is checked before the other header fields are trusted.
            int version = ReadInt32(bytes, ref at);
            if (version != BytesVersion)
            {
                throw new InvalidDataException($"{StringTable.GetString1140()}{version}{StringTable.GetString1141()}{BytesVersion}");
            }

            int step = ReadInt32(bytes, ref at);
            int rotationDivisionNum = ReadInt32(bytes, ref at);
            int cellCount = ReadInt32(bytes, ref at);

            // With 16 header bytes and 24 per entry, a three-cell table must be exactly 88 bytes,
            // so trailing bytes are rejected too. The long multiplication keeps a huge count from
            // overflowing int and slipping past this test.
            if (cellCount < 0 || bytes.Length != HeaderBytes + EntryBytes * (long)cellCount)
            {
                throw new InvalidDataException($"{StringTable.GetString1138()}{bytes.Length}{StringTable.GetString1142()}{cellCount}{StringTable.GetString1143()}");
            }

            // Field order must mirror ToBytes exactly. The length check above guarantees every
            // read stays in bounds.
            var cellEntries = new ChipTruncationEntry[cellCount];
            for (int q = 0; q < cellCount; q++)
            {
                short kind = ReadInt16(bytes, ref at);
                short flute = ReadInt16(bytes, ref at);
                short layer = ReadInt16(bytes, ref at);
                short division = ReadInt16(bytes, ref at);
                double chip = ReadDouble(bytes, ref at);
                double stock = ReadDouble(bytes, ref at);
                cellEntries[q] = new ChipTruncationEntry(kind, flute, layer, division, chip, stock);
            }

            // The constructor applies the kind, range and order rules again. Its ArgumentException
            // is rewrapped so callers see a single exception type for bad data, with the cause
            // kept as the inner exception.
            try
            {
                return new ChipTruncationTable(step, rotationDivisionNum, cellEntries);
            }
            catch (ArgumentException e)
            {
                throw new InvalidDataException(StringTable.GetString1144() + e.Message, e);
            }
        }

        /// <summary>
        /// Serialises the header and every entry — kind, flute, layer, division, chip and
        /// stock — in the layout <see cref="Parse"/> reads.
        /// </summary>
        public byte[] ToBytes()
        {
            // Sized exactly from the same constants Parse checks against.
            var res = new byte[HeaderBytes + EntryBytes * entries.Length];
            int at = 0;
            // The version goes first because Parse checks it before anything else.
            Write(res, ref at, BytesVersion);
            Write(res, ref at, StepIndex);
            Write(res, ref at, RotationDivisionNum);
            Write(res, ref at, entries.Length);
            // Entries are already strictly sorted, so the output passes Parse's order check
            // unchanged.
            foreach (var decision in entries)
            {
                Write(res, ref at, decision.Kind);
                Write(res, ref at, decision.Flute);
                Write(res, ref at, decision.Layer);
                Write(res, ref at, decision.Division);
                Write(res, ref at, decision.Chip_mm);
                Write(res, ref at, decision.Stock_mm);
            }

            return res;
        }

        static int ReadInt32(byte[] file, ref int at)
        {
            // BitConverter uses the host's byte order, and the writers below use it too, so both
            // ends agree on a given machine.
            int value = System.BitConverter.ToInt32(file, at);
            at += sizeof(int);
            return value;
        }

        static short ReadInt16(byte[] file, ref int at)
        {
            short value = System.BitConverter.ToInt16(file, at);
            at += sizeof(short);
            return value;
        }

        static double ReadDouble(byte[] file, ref int at)
        {
            double value = System.BitConverter.ToDouble(file, at);
            at += sizeof(double);
            return value;
        }

        static void Write(byte[] file, ref int at, int value)
        {
            // The span is exactly the value's size, so the write always fits. The span constructor
            // throws if the offset runs past the buffer.
            System.BitConverter.TryWriteBytes(new System.Span<byte>(file, at, sizeof(int)), value);
            at += sizeof(int);
        }

        static void Write(byte[] file, ref int at, short value)
        {
            // Keys are written as two-byte shorts, matching ReadInt16.
            System.BitConverter.TryWriteBytes(new System.Span<byte>(file, at, sizeof(short)), value);
            at += sizeof(short);
        }

        static void Write(byte[] file, ref int at, double value)
        {
            // Chip and stock keep their full double bit pattern, so a round trip through Parse
            // reproduces them exactly.
            System.BitConverter.TryWriteBytes(new System.Span<byte>(file, at, sizeof(double)), value);
            at += sizeof(double);
        }
    }
}
