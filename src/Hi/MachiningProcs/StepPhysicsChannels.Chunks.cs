/*
 * Maps step indices to lazily created chunks of ChunkSteps steps each. The array grows under a
 * lock and is republished with volatile writes, so readers outside the lock see either the old
 * array or the new one.
 */
using System.Threading;

namespace Hi.MachiningProcs
{
    public sealed partial class StepPhysicsChannels
    {
        /// <summary>Number of chunks holding data.</summary>
        public int AllocatedChunkCount => Volatile.Read(ref _chunks).Count(c => c is not null);

        /// <summary>The chunk of the step; with <paramref name="create"/> it is allocated when absent, otherwise null.</summary>
        private ChannelChunk GetChunk(int stepIndex, bool create)
        {
            // With 100 steps per chunk, step 250 lands in chunk 2.
            int k = stepIndex / ChunkSteps;
            var chunks = Volatile.Read(ref _chunks);
            // A lock-free path for chunks that already exist; without create, a missing or
            // out-of-range chunk yields null.
            if (k < chunks.Length && chunks[k] is not null || !create)
                return k < chunks.Length ? chunks[k] : null;
            lock (_chunkLock)
            {
                // Re-read under the lock, because another thread may have grown the array since
                // the first read.
                chunks = _chunks;
                if (k >= chunks.Length)
                {
                    var grown = new ChannelChunk[k + 1];
                    Array.Copy(chunks, grown, chunks.Length);
                    chunks = grown;
                }
                chunks[k] ??= new ChannelChunk();
                Volatile.Write(ref _chunks, chunks);
                return chunks[k];
            }
        }
    }
}
