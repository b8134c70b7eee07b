namespace Hi.Common.ParallelBulkUtils
{
    public static class SegmentedReadUtil
    {
        /// <summary>Items of [<paramref name="begin"/>, <paramref name="end"/>) read by <paramref name="reader"/>, by their index; empty without a reader.</summary>
        public static Dictionary<int, T> ReadSegment<T>(ReadBulkDelegate<T> reader, Func<T, int> indexOf, int begin, int end)
        {
            var ret = new Dictionary<int, T>();
            if (reader == null || end <= begin) return ret;
            foreach (var item in reader(begin, end) ?? [])
            {
                if (item != null) ret[indexOf(item)] = item;
            }
            return ret;
        }
    }
}
