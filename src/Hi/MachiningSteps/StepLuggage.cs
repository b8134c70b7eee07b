using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Hi.Cbtr;
using Hi.Milling.Engagements;
using Hi.MillingForces;

namespace Hi.MachiningSteps
{
    /// <summary>
    /// One row of the <c>StepLuggage</c> table: the bulky per-step carriers of a step.
    /// </summary>
    public class StepLuggage {

        private int stepIndex;
        private Substraction substraction;
        private LayerMillingEngagement layerMillingEngagement;
        private MillingForceLuggage millingForceLuggage;
        private ChipTruncationTable chipTruncation;

        /// <summary>The step this row belongs to; the primary key.</summary>
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.None)]
        public int StepIndex { get => this.stepIndex; set => this.stepIndex = value; }

        /// <summary>The step's <see cref="Substraction"/>; null when absent.</summary>
        public Substraction Substraction { get => this.substraction; set => this.substraction = value; }

        /// <summary>The step's <see cref="LayerMillingEngagement"/>; null when absent.</summary>
        public LayerMillingEngagement LayerMillingEngagement { get => this.layerMillingEngagement; set => this.layerMillingEngagement = value; }

        /// <summary>The step's <see cref="MillingForceLuggage"/>; null when absent.</summary>
        public MillingForceLuggage MillingForceLuggage { get => this.millingForceLuggage; set => this.millingForceLuggage = value; }

        /// <summary>The step's <see cref="ChipTruncationTable"/>; null when absent.</summary>
        public ChipTruncationTable ChipTruncation { get => this.chipTruncation; set => this.chipTruncation = value; }

        /// <summary>Which parts this row carries: the union of the non-null carriers'
        /// kind bits.</summary>
        public StepLuggageKinds Kinds => (this.Substraction == null ? StepLuggageKinds.None : StepLuggageKinds.Substraction)
            | (this.LayerMillingEngagement == null ? StepLuggageKinds.None : StepLuggageKinds.LayerMillingEngagement)
            | (this.MillingForceLuggage == null ? StepLuggageKinds.None : StepLuggageKinds.MillingForceLuggage)
            | (this.ChipTruncation == null ? StepLuggageKinds.None : StepLuggageKinds.ChipTruncation);

        public StepLuggage() { }

        /// <summary>Creates a row with no chip truncation table.</summary>
        public StepLuggage(int stepIndex, Substraction substraction, LayerMillingEngagement layerMillingEngagement, MillingForceLuggage millingForceLuggage)
            : this(stepIndex, substraction, layerMillingEngagement, millingForceLuggage, null) { }

        /// <summary>Creates a row over the given carriers.</summary>
        public StepLuggage(int stepIndex, Substraction substraction, LayerMillingEngagement layerMillingEngagement, MillingForceLuggage millingForceLuggage , ChipTruncationTable chipTruncation) {
            this.StepIndex = stepIndex;
            this.Substraction = substraction;
            this.LayerMillingEngagement = layerMillingEngagement;
            this.MillingForceLuggage = millingForceLuggage;
            this.ChipTruncation = chipTruncation;
        }
    }

    /// <summary>
    /// The byte-array form of a <see cref="StepLuggage"/> row. A carrier that
    /// is absent is null. The bytes become live carriers in <see cref="Parse"/>.
    /// </summary>
    public sealed class StepLuggageBytes {
        /// <summary>The step this row belongs to (the table's key).</summary>
        public int StepIndex { get; }
        /// <summary>The binary of <see cref="Hi.MachiningSteps.StepLuggage.Substraction"/>, or null when it is absent.</summary>
        public byte[] Substraction { get; }
        /// <summary>The binary of <see cref="Hi.MachiningSteps.StepLuggage.LayerMillingEngagement"/>, or null when it is absent.</summary>
        public byte[] LayerMillingEngagement { get; }
        /// <summary>The binary of <see cref="Hi.MachiningSteps.StepLuggage.MillingForceLuggage"/>, or null when it is absent.</summary>
        public byte[] MillingForceLuggage { get; }
        /// <summary>The binary of <see cref="Hi.MachiningSteps.StepLuggage.ChipTruncation"/>, or null when it is absent.</summary>
        public byte[] ChipTruncation { get; }

        /// <summary>Which parts this row carries: the kind bit of each byte[] that is carried (null means absent).</summary>
        public StepLuggageKinds Kinds => (this.Substraction == null ? StepLuggageKinds.None : StepLuggageKinds.Substraction)
            | (this.LayerMillingEngagement == null ? StepLuggageKinds.None : StepLuggageKinds.LayerMillingEngagement)
            | (this.MillingForceLuggage == null ? StepLuggageKinds.None : StepLuggageKinds.MillingForceLuggage)
            | (this.ChipTruncation == null ? StepLuggageKinds.None : StepLuggageKinds.ChipTruncation);

        /// <summary>Creates a projected row with no chip truncation table.</summary>
        public StepLuggageBytes(int stepIndex, byte[] substraction, byte[] layerMillingEngagement, byte[] millingForceLuggage)
            : this(stepIndex, substraction, layerMillingEngagement, millingForceLuggage, null) { }

        /// <summary>Creates a projected row over the given byte arrays,
        /// null where a carrier is absent.</summary>
        public StepLuggageBytes(int stepIndex, byte[] substraction, byte[] layerMillingEngagement, byte[] millingForceLuggage , byte[] chipTruncation) {
            this.StepIndex = stepIndex;
            this.Substraction = substraction;
            this.LayerMillingEngagement = layerMillingEngagement;
            this.MillingForceLuggage = millingForceLuggage;
            this.ChipTruncation = chipTruncation;
        }

        private static readonly byte[] emptyContactContoursByteArray = new byte[4];

        /// <summary>The byte-array form of <paramref name="luggage"/>: each present carrier's binary, null where absent.</summary>
        public static StepLuggageBytes Of(StepLuggage luggage) {
            return new StepLuggageBytes( luggage.StepIndex
                , luggage.Substraction == null ? null : Hi.Common.BinIoUtil.GetBytesWithWriter(luggage.Substraction.WriteBin)
                , luggage.LayerMillingEngagement == null ? null : Hi.Common.BinIoUtil.GetBytesWithWriter(luggage.LayerMillingEngagement.WriteBin)
                , luggage.MillingForceLuggage == null ? null : Hi.Common.BinIoUtil.GetBytesWithWriter(luggage.MillingForceLuggage.WriteBin)
                , luggage.ChipTruncation?.ToBytes()
            );
        }

        /// <summary>Reconstructs the live carriers from these bytes.</summary>
        public StepLuggage Parse() {
            return new StepLuggage( this.StepIndex
                , this.Substraction == null ? null : ParseSubstraction(this.Substraction)
                , this.LayerMillingEngagement == null ? null : ParseLayerMillingEngagement(this.LayerMillingEngagement)
                , this.MillingForceLuggage == null ? null : ParseMillingForceLuggage(this.MillingForceLuggage)
                , this.ChipTruncation == null ? null : ParseChipTruncation(this.ChipTruncation , this.StepIndex)
            );
        }

        /// <summary>Reads a <see cref="Substraction"/> from its binary. An untouched one gets the shared empty
        /// contact contour array.</summary>
        internal static Substraction ParseSubstraction(byte[] bytes) {
            Substraction substraction = Hi.Common.BinIoUtil.GetWithReader(r => new Substraction(r) , bytes);
            if (!substraction.IsTouched) {
                substraction.ContactContoursByteArray = emptyContactContoursByteArray;
            }
            return substraction;
        }

        /// <summary>Reads a <see cref="LayerMillingEngagement"/> from its binary.</summary>
        internal static LayerMillingEngagement ParseLayerMillingEngagement(byte[] bytes) => Hi.Common.BinIoUtil.GetWithReader(r => new LayerMillingEngagement(r) , bytes);

        /// <summary>Reads a <see cref="MillingForceLuggage"/> from its binary.</summary>
        internal static MillingForceLuggage ParseMillingForceLuggage(byte[] bytes) => Hi.Common.BinIoUtil.GetWithReader(r => new MillingForceLuggage(r) , bytes);

        /// <summary>Reads a <see cref="ChipTruncationTable"/> from its binary;
        /// the owning step's number is stitched in, since it is not part of the column.</summary>
        internal static ChipTruncationTable ParseChipTruncation(byte[] bytes , int stepIndex) {
            ChipTruncationTable table = ChipTruncationTable.Parse(bytes);
            table.StepIndex = stepIndex;
            return table;
        }

        /// <summary>Reads, in place, the third double of each carrier's 24-byte record that follows the 48-byte records of a
        /// <see cref="ChipTruncation"/> binary into <paramref name="dest"/> (length must equal the carrier count); the carrier count on
        /// success, <c>-1</c> on a malformed record or a length mismatch.</summary>
        internal static int ReadDoubleColumn(byte[] bytes , System.Span<double> dest) {
            int count = ReadStepCount(bytes);
            if (count < 0 || dest.Length != count) return -1;
            System.ReadOnlySpan<byte> after = bytes.AsSpan(8 + 48 * count);
            for (int i = 0 ; i < count ; i++)
                dest[i] = System.Buffers.Binary.BinaryPrimitives.ReadDoubleLittleEndian(after.Slice(24 * i + 16));
            return count;
        }

        /// <summary>The carrier count of a <see cref="ChipTruncationTable"/> binary, read in place, or <c>-1</c> when the record is
        /// too short for it.</summary>
        internal static int ReadStepCount(byte[] bytes) {
            if (bytes == null || bytes.Length < 8) return -1;
            int carrierCount = System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(bytes.AsSpan(4));
            return carrierCount < 0 || bytes.Length < 8L + 72L * carrierCount ? -1 : carrierCount;
        }

        /// <summary>A zeroed <see cref="ChipTruncation"/> binary for <paramref name="carrierCount"/> carriers, headed by
        /// <paramref name="stepIndex"/> and the carrier count.</summary>
        internal static byte[] CreateBuffer(int stepIndex , int carrierCount) {
            byte[] bytesNew = new byte[8 + 72 * carrierCount];
            System.Buffers.Binary.BinaryPrimitives.WriteInt32LittleEndian(bytesNew , stepIndex);
            System.Buffers.Binary.BinaryPrimitives.WriteInt32LittleEndian(bytesNew.AsSpan(4) , carrierCount);
            return bytesNew;
        }
    }
}
