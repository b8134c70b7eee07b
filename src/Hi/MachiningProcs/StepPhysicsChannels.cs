/*
 * Stores per-step physics results in fixed chunks of 8192 steps, each chunk holding 18 float
 * channels, a short coating-layer count and two bit sets. Write fills every channel for one step
 * from a force brief and a sequence state, then sets that step's written bit. Each reader checks
 * the written bit first and returns NaN, false or -1 when it is unset. A step index is reduced to
 * an in-chunk offset by modulo, and that offset is split into a bit word and a bit position by
 * shifting. Clear swaps in an empty chunk array under a lock.
 */
using NormeTo;
using Hi.Milling.Cutters;
using Hi.MillingForces;
using Hi.Physics;
using Hi.MachiningSteps;
using System;
using System.Threading;

namespace Hi.MachiningProcs
{
    /// <summary>
    /// Holds per-step chunks of cutting force, temperature, and seq state data.
    /// </summary>
    public sealed partial class StepPhysicsChannels
    {
        public const int ChunkSteps = 8192;

        public const int ChannelCount = 18;

        /// <summary>
        /// Multiplies the chunk count by a fixed per-chunk byte figure, so the value grows by whole
        /// chunks rather than by written steps.
        /// </summary>
        public long AllocatedBytes
        {
            get
            {
                return AllocatedChunkCount * 608984L;
            }
        }

        /// <summary>
        /// 128 words of 64 bits give 8192 bits, one per step slot in a chunk.
        /// </summary>
        private const int BitWordsPerChunk = 128;

        private readonly object _chunkLock = new();
        private ChannelChunk[] _chunks = [];

        /// <summary>
        /// Negative indices throw. Every call overwrites all 18 channels, the layer count and both
        /// bits of the step.
        /// </summary>
        public void Write(int stepIndex, in SubstractionBrief substractionBrief, MillingForceBrief millingForceBrief, SeqPhysicsState seqPhysicsState, IMachiningTool tool)
        {
            if (stepIndex < 0)
                throw new ArgumentOutOfRangeException(nameof(stepIndex));

            var c = GetChunk(stepIndex, true);
            var n = stepIndex % ChunkSteps;
            var ch = c.Channels;

            var millingCutter = tool?.Cutter as MillingCutter;
            // Takes the sequence state's layer count when it is zero or more, otherwise the
            // cutter's coating list size, otherwise -1.
            int layerCount;
            if (seqPhysicsState is not null && seqPhysicsState.FluteCoatingLayerCount >= 0)
            {
                layerCount = seqPhysicsState.FluteCoatingLayerCount;
            }
            else
            {
                layerCount = millingCutter?.CoatingLayerList?.Count ?? -1;
            }
            // Caps the count so it fits a short, so 40000 becomes 32767. A value of -1 passes
            // unchanged.
            layerCount = Math.Min(layerCount, 32767);
            c.FluteLayerCounts[n] = (short)layerCount;

            // Brief 由来チャネル
            if (millingForceBrief is null || substractionBrief.MillingForceBriefTag == 0)
            {
                // A missing brief or a zero tag leaves channels 0 to 13 as NaN.
                for (int i = 0; i <= 13; i++)
                    ch[i][n] = float.NaN;
            }
            else if (millingForceBrief.IsNoCut)
            {
                // No-cut steps record zero loads and zones but keep the force height. The critical
                // and onset heights are NaN.
                for (int i = 0; i <= 8; i++)
                    ch[i][n] = 0f;
                ch[9][n] = (float)millingForceBrief.CuttingForceHeightFromToolTip_mm;
                ch[10][n] = float.NaN;
                ch[11][n] = 0f;
                ch[12][n] = float.NaN;
                ch[13][n] = 0f;
            }
            else
            {
                var mf = millingForceBrief.MaxForceOnToolRunningCoordinate_N;
                ch[0][n] = mf.HasValue ? (float)mf.Value.x : float.NaN;
                ch[1][n] = mf.HasValue ? (float)mf.Value.y : float.NaN;
                ch[2][n] = mf.HasValue ? (float)mf.Value.z : float.NaN;
                var d = millingForceBrief.DeltaTipDeflectionOnToolRunningCoordinate_mm;
                ch[3][n] = d.HasValue ? (float)d.Value.x : float.NaN;
                ch[4][n] = d.HasValue ? (float)d.Value.y : float.NaN;
                ch[5][n] = d.HasValue ? (float)d.Value.z : float.NaN;
                ch[6][n] = (float)millingForceBrief.StressRatio;
                // Torque and power are stored only when the brief reports its computed flag;
                // otherwise they are NaN.
                bool stress6Evaluated = millingForceBrief.GetComputedFlag();
                ch[7][n] = stress6Evaluated ? (float)millingForceBrief.MaxAxialTorqueOnToolRunningCoordinateZero_Nm : float.NaN;
                ch[8][n] = stress6Evaluated ? (float)millingForceBrief.GetAxialPowerTakenByWorkpiece_W() : float.NaN;
                ch[9][n] = (float)millingForceBrief.CuttingForceHeightFromToolTip_mm;
                ch[10][n] = (float)millingForceBrief.StressCriticalHeight_mm;
                // Zones are stored as their byte value in a float channel.
                ch[11][n] = (byte)millingForceBrief.StressCriticalZone;
                ch[12][n] = (float)millingForceBrief.StressOnsetHeight_mm;
                ch[13][n] = (byte)millingForceBrief.StressOnsetZone;
            }

            // Seq 由来チャネル
            bool thermalStress;
            // Without a sequence state, the four sequence channels are NaN and the thermal bit is
            // cleared.
            if (seqPhysicsState is null)
            {
                ch[14][n] = float.NaN;
                ch[15][n] = float.NaN;
                ch[16][n] = float.NaN;
                ch[17][n] = float.NaN;
                thermalStress = false;
            }
            else
            {
                ch[14][n] = (float)seqPhysicsState.SpindleTemperature_K;
                // Uses the clamped layer count, which may be -1.
                ch[15][n] = (float)seqPhysicsState.GetFluteTemperatureAt(layerCount);
                ch[16][n] = (float)seqPhysicsState.SpindleSpeedMeanRatioUnderLoad;
                ch[17][n] = (float)seqPhysicsState.SpindleForceSpeedRatio;
                thermalStress = seqPhysicsState.IsThermalStressEvaluated;
            }

            // The bit is cleared as well as set, so rewriting a step drops an earlier thermal
            // flag.
            SetBit(c.ThermalEvaluatedBits, n, thermalStress);

            // 全 18 チャネル＋Coating 書き込み後にのみ立てる
            SetBit(c.WrittenBits, n, true);
        }

        /// <summary>
        /// Returns NaN for negative, absent or unwritten steps, so a NaN result alone does not tell
        /// an unwritten step from a stored NaN.
        /// </summary>
        public float Read(int stepIndex, StepPhysicsChannel channel)
        {
            if (stepIndex < 0)
                return float.NaN;
            var c = GetChunk(stepIndex, false);
            if (c is null)
                return float.NaN;
            // For step 10000, the in-chunk offset is 10000 % 8192 = 1808.
            int n = stepIndex % ChunkSteps;
            if (!GetBit(c.WrittenBits, n))
                return float.NaN;
            return c.Channels[(int)channel][n];
        }

        public bool IsThermalStressEvaluated(int stepIndex)
        {
            if (stepIndex < 0)
                return false;
            var c = GetChunk(stepIndex, false);
            if (c is null)
                return false;
            int n = stepIndex % ChunkSteps;
            // Also requires the written bit, so a thermal bit in an unwritten slot never counts.
            return GetBit(c.WrittenBits, n) && GetBit(c.ThermalEvaluatedBits, n);
        }

        /// <summary>
        /// Outputs -1 with false when the step is negative, absent or unwritten.
        /// </summary>
        internal bool TryGetFluteLayerCount(int stepIndex, out int coatingLayers)
        {
            coatingLayers = -1;
            if (stepIndex < 0)
                return false;
            var c = GetChunk(stepIndex, false);
            if (c is null)
                return false;
            int n = stepIndex % ChunkSteps;
            if (!GetBit(c.WrittenBits, n))
                return false;
            coatingLayers = c.FluteLayerCounts[n];
            return true;
        }

        public bool IsWritten(int stepIndex)
        {
            if (stepIndex < 0)
                return false;
            var c = GetChunk(stepIndex, false);
            return c is not null && GetBit(c.WrittenBits, stepIndex % ChunkSteps);
        }

        internal object FindChunk(int stepIndex)
            => stepIndex < 0 ? null : GetChunk(stepIndex, false);

        /// <summary>
        /// Chunk objects already returned by FindChunk are not modified; later lookups see an empty
        /// chunk array.
        /// </summary>
        public void Clear()
        {
            lock (_chunkLock)
                Volatile.Write(ref _chunks, []);
        }

        /// <summary>
        /// Uses word n &gt;&gt; 6 and bit n &amp; 63, so offset 1808 maps to word 28, bit 16. The
        /// volatile write keeps the channel stores made before it from moving after it, for readers
        /// that use GetBit.
        /// </summary>
        private static void SetBit(ulong[] bits, int n, bool value)
        {
            var mask = 1UL << (n & 63);
            ref var word = ref bits[n >> 6];
            var before = Volatile.Read(ref word);
            Volatile.Write(ref word, value ? before | mask : before & ~mask);
        }

        private static bool GetBit(ulong[] bits, int n)
            => (Volatile.Read(ref bits[n >> 6]) & (1UL << (n & 63))) != 0;

        private sealed class ChannelChunk
        {
            /// <summary>
            /// The constructor allocates all 18 channel arrays with 8192 slots each, so a chunk's
            /// memory is fixed from the start.
            /// </summary>
            public readonly float[][] Channels = new float[ChannelCount][];
            public readonly short[] FluteLayerCounts = new short[ChunkSteps];
            public readonly ulong[] WrittenBits = new ulong[BitWordsPerChunk];
            public readonly ulong[] ThermalEvaluatedBits = new ulong[BitWordsPerChunk];

            public ChannelChunk()
            {
                for (int c = 0; c < ChannelCount; c++)
                    Channels[c] = new float[ChunkSteps];
            }
        }
    }
}
