/*
 * Measures a code region's elapsed Stopwatch ticks and the bytes allocated on the current thread,
 * then hands each result to a shared static sink. Begin copies the current SampleSink into a
 * ProfileScope, and disposing that scope works out the deltas and calls the copied sink. If
 * SampleSink is null at Begin, the scope reads no clocks and its Dispose does nothing.
 */
namespace App.Selection {
    using System;
    using System.Diagnostics;

    internal static class Profiler {
        /// <summary>
        /// Read only inside Begin, so changing it affects later scopes, not open ones.
        /// </summary>
        internal static Action<Sample2> SampleSink;
        internal static int? CategoryFilter;
        internal static int? IdFilter;
        internal static int? ThreadFilter;
        internal static CollectionCounts Baseline;

        internal static ProfileScope Begin(int id, Bucket category) {
            return new ProfileScope(id, category, SampleSink);
        }

        /// <summary>
        /// StartTicks is a raw Stopwatch timestamp, and ElapsedTicks is in Stopwatch ticks, so
        /// dividing by Stopwatch.Frequency gives seconds.
        /// </summary>
        internal readonly record struct Sample2(int Id, Bucket Category, long StartTicks, long ElapsedTicks, long AllocatedBytes, int ThreadId);

        internal readonly record struct CollectionCounts(int Gen0, int Gen1, int Gen2, int Compactions, int Pauses, int Finalizers);

        internal readonly struct ProfileScope : IDisposable {
            private readonly Action<Sample2> sink;
            private readonly int id;
            private readonly Bucket category;
            private readonly long startTicks;
            private readonly long startAllocatedBytes;

            internal ProfileScope(int id, Bucket category, Action<Sample2> sink) {
                this.sink = sink;
                this.id = id;
                this.category = category;
                if (sink != null) {
                    startTicks = Stopwatch.GetTimestamp();
                    startAllocatedBytes = GC.GetAllocatedBytesForCurrentThread();
                    return;
                }
                startTicks = 0L;
                startAllocatedBytes = 0L;
            }

            public void Dispose() {
                if (sink == null) {
                    return;
                }
                // Both deltas and ThreadId come from the thread that disposes, and the allocation
                // counter is per thread.
                sink.Invoke(new Sample2(id, category, startTicks, Stopwatch.GetTimestamp() - startTicks, GC.GetAllocatedBytesForCurrentThread() - startAllocatedBytes, Environment.CurrentManagedThreadId));
            }
        }

        internal enum Bucket : int {
            Bucket0 = 0,
            Bucket1 = 1,
            Bucket2 = 2,
            Bucket3 = 3,
            Bucket4 = 4,
            Bucket5 = 5,
            Bucket6 = 6,
            Bucket7 = 7,
            Bucket8 = 8,
        }
    }
}
