namespace Hi.Common.ParallelBulkUtils
{
    /// <summary>
    /// Reads an index range in bulks of <see cref="BulkSize"/>, the bulks in parallel.
    /// </summary>
    public class ParallelBulkReader<T>(ReadBulkDelegate<T> readBulk, int bulkSize)
    {
        public int BulkSize { get; } = Math.Max(1, bulkSize);

        public List<T> Read(int begin, int end)
        {
            int count = (Math.Max(0, end - begin) + BulkSize - 1) / BulkSize;
            var bulks = new List<T>[count];
            Parallel.For(0, count, i =>
            {
                int b = begin + i * BulkSize;
                bulks[i] = readBulk(b, Math.Min(end, b + BulkSize));
            });
            return bulks.SelectMany(bulk => bulk ?? []).ToList();
        }
    }
}
