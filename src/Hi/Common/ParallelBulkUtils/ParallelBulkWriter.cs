using System.Collections.Concurrent;

namespace Hi.Common.ParallelBulkUtils
{
    /// <summary>
    /// Collects enqueued items and hands them, in order, in bulks of at most <c>bulkSize</c> to the write action on a worker thread.
    /// After the first item of a bulk the worker waits up to <c>gatherTime_ms</c> for more.
    /// </summary>
    public class ParallelBulkWriter<T> : IDisposable
    {
        private readonly BlockingCollection<T> queue = new();
        private readonly Action<List<T>> writeBulk;
        private readonly int bulkSize, gatherTime_ms;
        private readonly Action<Exception> exceptionHandler;
        private readonly Task worker;
        private readonly object countLock = new();
        private long enqueued, written;
        private Exception failure;

        public ParallelBulkWriter(Action<List<T>> writeBulk, int bulkSize, int gatherTime_ms, Action<Exception> exceptionHandler)
        {
            this.writeBulk = writeBulk;
            this.bulkSize = Math.Max(1, bulkSize);
            this.gatherTime_ms = gatherTime_ms;
            this.exceptionHandler = exceptionHandler;
            worker = Task.Factory.StartNew(Run, TaskCreationOptions.LongRunning);
        }

        public void Enqueue(T item)
        {
            lock (countLock) enqueued++;
            queue.Add(item);
        }

        private void Run()
        {
            foreach (var first in queue.GetConsumingEnumerable())
            {
                var bulk = new List<T> { first };
                var deadline = Environment.TickCount64 + gatherTime_ms;
                while (bulk.Count < bulkSize
                    && queue.TryTake(out var item, (int)Math.Max(0, deadline - Environment.TickCount64)))
                    bulk.Add(item);
                try
                {
                    writeBulk(bulk);
                }
                catch (Exception e)
                {
                    if (exceptionHandler != null) exceptionHandler(e);
                    else failure ??= e;
                }
                lock (countLock)
                {
                    written += bulk.Count;
                    Monitor.PulseAll(countLock);
                }
            }
        }

        /// <summary>Waits until the items enqueued so far are written; throws the first write failure when no handler was given.</summary>
        public void Wait()
        {
            lock (countLock)
            {
                long target = enqueued;
                while (written < target && !worker.IsCompleted)
                    Monitor.Wait(countLock, 100);
            }
            if (failure != null) throw new AggregateException(failure);
        }

        public void Dispose()
        {
            if (queue.IsAddingCompleted) return;
            queue.CompleteAdding();
            worker.Wait();
            queue.Dispose();
        }
    }
}
