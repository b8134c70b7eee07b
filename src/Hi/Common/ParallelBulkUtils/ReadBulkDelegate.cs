namespace Hi.Common.ParallelBulkUtils
{
    /// <summary>Reads the items of the index range [<paramref name="begin"/>, <paramref name="end"/>).</summary>
    public delegate List<T> ReadBulkDelegate<T>(int begin, int end);
}
