/*
 * Converts a cutter model to and from one fixed-length binary layout and checks its size. The
 * layout is a 288-byte header, then one 16-byte record per node, then one 124-byte record per
 * zone. Deserialize checks the total length against the counts in the header before it reads any
 * payload. Serialize builds a buffer of exactly the length Deserialize expects. Both walk the
 * buffer through the private Read/Write helpers, which move a shared offset forward by the width
 * of each value.
 */
using System;

using App.Localization;

namespace App.Motion;

/// <summary>
/// 工具モデルの固定長バイナリ形式。ヘッダ、節点、行列、区間レコードを保持する。
/// </summary>
internal sealed class CutterModelData {

    /// <summary>
    /// Deserialize rejects any other version number, and Serialize always writes this one.
    /// </summary>
    internal const int FormatVersion = 3;

    /// <summary>
    /// Seven Int32 fields (28 bytes) plus twelve doubles (96 bytes) give 124.
    /// </summary>
    internal const int ZoneRecordSize = 124;

    /// <summary>
    /// Six Int32 fields (24 bytes), the threshold double (8) and two 16-double matrices (256) give
    /// 288.
    /// </summary>
    internal const int HeaderSize = 288;

    /// <summary>
    /// Holds a 4×4 matrix as 16 doubles; CreateIdentity sets the diagonal at indices 0, 5, 10 and
    /// 15.
    /// </summary>
    internal const int MatrixLength = 16;

    public int PrimaryIndex;

    public int SecondaryIndex;

    public bool Enabled;

    public double Threshold;

    /// <summary>
    /// Pairs index by index with NodeWeights, and Serialize refuses to run if the two lengths
    /// differ.
    /// </summary>
    public double[] NodeValues = Array.Empty<double>();

    public double[] NodeWeights = Array.Empty<double>();

    /// <summary>
    /// The reference is readonly, so Deserialize overwrites the elements in place instead of
    /// replacing the array.
    /// </summary>
    public readonly double[] IdentityMatrix = CreateIdentity();

    public readonly double[] TransformMatrix = CreateIdentity();

    public ZoneRecord[] Zones = Array.Empty<ZoneRecord>();

    public CutterModelData() { }

    private static double[] CreateIdentity() {
        var matrix = new double[MatrixLength];
        // Each diagonal entry of a 4×4 matrix sits at index row*5 when flattened to 16 values.
        matrix[0] = matrix[5] = matrix[10] = matrix[15] = 1.0;
        return matrix;
    }

    public static CutterModelData Deserialize(byte[] data) {
        // This check comes first, so the six header Int32 reads can never run past the end of the
        // array.
        if (data == null || data.Length < HeaderSize) {
            throw new InvalidOperationException($"{StringTable.SizeErrorPrefix()}{(data != null ? data.Length : 0)}{StringTable.SizeErrorSuffix()}");
        }
        int offset = 0;
        int version = ReadInt32(data, ref offset);
        if (version != FormatVersion) {
            throw new InvalidOperationException($"{StringTable.VersionErrorPrefix()}{version}{StringTable.VersionErrorInfix()}{FormatVersion}");
        }
        var result = new CutterModelData();
        result.PrimaryIndex = ReadInt32(data, ref offset);
        result.SecondaryIndex = ReadInt32(data, ref offset);
        // Any nonzero stored value reads as true.
        result.Enabled = ReadInt32(data, ref offset) != 0;
        int nodeCount = ReadInt32(data, ref offset);
        int zoneCount = ReadInt32(data, ref offset);
        // The sum is computed in long so large counts cannot overflow and pass. The length must
        // match exactly, so trailing bytes are rejected too. For example, 2 nodes and 1 zone need
        // 288 + 32 + 124 = 444 bytes.
        if (nodeCount < 0 || zoneCount < 0 || data.Length != (long)HeaderSize + 16L * nodeCount + (long)ZoneRecordSize * zoneCount) {
            throw new InvalidOperationException($"{StringTable.SizeErrorPrefix()}{data.Length}{StringTable.SizeErrorNodeCount()}{nodeCount}{StringTable.SizeErrorZoneCount()}{zoneCount}{StringTable.SizeErrorEnd()}");
        }
        result.Threshold = ReadDouble(data, ref offset);
        for (int i = 0; i < MatrixLength; i++) {
            result.IdentityMatrix[i] = ReadDouble(data, ref offset);
        }
        for (int i = 0; i < MatrixLength; i++) {
            result.TransformMatrix[i] = ReadDouble(data, ref offset);
        }
        // The node arrays are replaced with fresh ones sized from the header counts.
        result.NodeValues = new double[nodeCount];
        result.NodeWeights = new double[nodeCount];
        for (int i = 0; i < nodeCount; i++) {
            result.NodeValues[i] = ReadDouble(data, ref offset);
            result.NodeWeights[i] = ReadDouble(data, ref offset);
        }
        result.Zones = new ZoneRecord[zoneCount];
        for (int i = 0; i < zoneCount; i++) {
            int index = ReadInt32(data, ref offset);
            int startIndex = ReadInt32(data, ref offset);
            int endIndex = ReadInt32(data, ref offset);
            int category = ReadInt32(data, ref offset);
            int level = ReadInt32(data, ref offset);
            int phase = ReadInt32(data, ref offset);
            int group = ReadInt32(data, ref offset);
            // Each zone gets its own coefficient array.
            var coefficients = new double[12];
            for (int k = 0; k < 12; k++) {
                coefficients[k] = ReadDouble(data, ref offset);
            }
            result.Zones[i] = new ZoneRecord(index, startIndex, endIndex, category, level, phase, group, coefficients);
        }
        return result;
    }

    public byte[] Serialize() {
        if (NodeValues.Length != NodeWeights.Length) {
            throw new InvalidOperationException($"{StringTable.ArrayMismatchPrefix()}{NodeValues.Length}{StringTable.ArrayMismatchInfix()}{NodeWeights.Length}{StringTable.ArrayMismatchSuffix()}");
        }
        // Uses the same size formula that Deserialize checks, so the output always passes that
        // length test.
        var data = new byte[HeaderSize + 16 * NodeValues.Length + ZoneRecordSize * Zones.Length];
        int offset = 0;
        WriteInt32(data, ref offset, FormatVersion);
        WriteInt32(data, ref offset, PrimaryIndex);
        WriteInt32(data, ref offset, SecondaryIndex);
        WriteInt32(data, ref offset, Enabled ? 1 : 0);
        // The counts come from the current array lengths, not from a separate stored field.
        WriteInt32(data, ref offset, NodeValues.Length);
        WriteInt32(data, ref offset, Zones.Length);
        WriteDouble(data, ref offset, Threshold);
        for (int i = 0; i < MatrixLength; i++) {
            WriteDouble(data, ref offset, IdentityMatrix[i]);
        }
        for (int i = 0; i < MatrixLength; i++) {
            WriteDouble(data, ref offset, TransformMatrix[i]);
        }
        for (int i = 0; i < NodeValues.Length; i++) {
            WriteDouble(data, ref offset, NodeValues[i]);
            WriteDouble(data, ref offset, NodeWeights[i]);
        }
        foreach (var zone in Zones) {
            WriteInt32(data, ref offset, zone.Index);
            WriteInt32(data, ref offset, zone.StartIndex);
            WriteInt32(data, ref offset, zone.EndIndex);
            WriteInt32(data, ref offset, zone.Category);
            WriteInt32(data, ref offset, zone.Level);
            WriteInt32(data, ref offset, zone.Phase);
            WriteInt32(data, ref offset, zone.Group);
            // Each zone's Coefficients must hold at least 12 values, or the indexing throws; any
            // values past 12 are not written.
            for (int k = 0; k < 12; k++) {
                WriteDouble(data, ref offset, zone.Coefficients[k]);
            }
        }
        return data;
    }

    /// <summary>
    /// BitConverter reads in the platform's native byte order, so files move between machines only
    /// when their endianness matches.
    /// </summary>
    private static int ReadInt32(byte[] data, ref int offset) {
        int value = BitConverter.ToInt32(data, offset);
        offset += 4;
        return value;
    }

    private static double ReadDouble(byte[] data, ref int offset) {
        double value = BitConverter.ToDouble(data, offset);
        offset += 8;
        return value;
    }

    private static void WriteInt32(byte[] data, ref int offset, int value) {
        // The span covers exactly 4 bytes at offset; constructing it past the end of the array
        // throws ArgumentOutOfRangeException.
        BitConverter.TryWriteBytes(new Span<byte>(data, offset, 4), value);
        offset += 4;
    }

    private static void WriteDouble(byte[] data, ref int offset, double value) {
        BitConverter.TryWriteBytes(new Span<byte>(data, offset, 8), value);
        offset += 8;
    }

    /// <summary>
    /// The fields are readonly, but Coefficients keeps the array reference it was given, so its
    /// elements can still change.
    /// </summary>
    internal readonly struct ZoneRecord {

        public readonly int Index;

        public readonly int StartIndex;

        public readonly int EndIndex;

        public readonly int Category;

        public readonly int Level;

        public readonly int Phase;

        public readonly int Group;

        public readonly double[] Coefficients;

        public ZoneRecord(int index, int startIndex, int endIndex, int category, int level, int phase, int group, double[] coefficients) {
            Index = index;
            StartIndex = startIndex;
            EndIndex = endIndex;
            Category = category;
            Level = level;
            Phase = phase;
            Group = group;
            Coefficients = coefficients;
        }
    }
}
