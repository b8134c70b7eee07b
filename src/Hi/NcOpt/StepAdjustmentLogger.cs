/*
 * Collects per-step text lines that may arrive out of order from parallel callers and passes each
 * line to a background bulk writer only once no lower expected step index is still missing. The
 * constructor fixes the expected indices, Enqueue holds lines back until their turn, Wait blocks
 * on the bulk writer, and Dispose closes the writer chain.
 */
using Hi.Common.FileLines;
using Hi.Common.ParallelBulkUtils;
using Hi.Parallels;

namespace Hi.NcOpt;

/// <summary>
/// Logger that streams every <see cref="StepAdjustment"/> entry to a file in step-index order.
/// </summary>
/// <remarks>
/// Single instance per file (non-static). Parallel-safe via <see cref="ParallelBulkWriter{T}"/>
/// and <see cref="LockUtil"/>-guarded step-index bookkeeping.
/// Open-time truncates the file via <c>SetLength(0)</c> to guarantee an empty target before writing.
/// </remarks>
public class StepAdjustmentLogger : IDisposable
{
    private readonly FileStream fileStream;
    private readonly StreamWriter writer;
    private readonly ParallelBulkWriter<object> bulkWriter;
    /// <summary>
    /// Expected step indices not yet received; a buffered line is released only while its key is
    /// below the smallest of these.
    /// </summary>
    private readonly SortedSet<int> pendingStepIndices;
    private readonly SortedList<int, string> bufferedLines = new SortedList<int, string>();
    private bool disposed = false;

    public StepAdjustmentLogger(string filePath, IEnumerable<int> stepIndexs)
    {
        FileUtil.CreateWithDirectoryIfNotExisted(filePath);
        fileStream = File.OpenWrite(filePath);
        this.fileStream.SetLength(0);

        this.writer = new StreamWriter(this.fileStream);
        this.bulkWriter = new ParallelBulkWriter<object>(this.WriteBatch, 131072, 0, null);

        this.pendingStepIndices = new SortedSet<int>(stepIndexs);
    }

    public void Enqueue(int stepIndex, string o)
    {
        using (LockUtil.Lock(this.pendingStepIndices))
        {
            this.pendingStepIndices.Remove(stepIndex);
            // SortedList.Add throws on a duplicate step index. An index outside the expected set
            // is not in the pending set, so it is still buffered.
            this.bufferedLines.Add(stepIndex, o);
            while (true)
            {
                var t = this.bufferedLines.First();
                // With expected {0,1,2}: enqueue 2 gives pending {0,1}, so 2 waits; enqueue 0
                // writes 0; enqueue 1 writes 1 then 2.
                if (!this.pendingStepIndices.Any() || this.pendingStepIndices.First() > t.Key) //有空过一步的索引且大于值, 可以直接循环写入
                {
                    this.bufferedLines.RemoveAt(0);
                    bulkWriter.Enqueue(t.Value);
                    if (!this.bufferedLines.Any())
                        break;
                }
                else
                {
                    break;
                }
            }
        }
    }

    public void Wait()
    {
        this.bulkWriter.Wait();
    }

    protected virtual void Dispose(bool disposing)
    {
        if (!this.disposed)
        {
            if (disposing)
            {
                // The bulk writer goes first because its WriteBatch callback writes into the
                // writer.
                this.bulkWriter.Dispose();
                this.writer.Dispose();
                this.fileStream.Dispose();
            }

            disposed = true;
        }
    }

    public void Dispose()
    {
        Dispose(disposing: true);
        GC.SuppressFinalize(this);
    }

    private void WriteBatch(List<object> d)
    {
        foreach (var i in d)
        {
            this.writer.WriteLine(i?.ToString());
        }
        this.writer.Flush();
    }
}
