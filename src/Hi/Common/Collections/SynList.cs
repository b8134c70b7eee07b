namespace Hi.Common.Collections
{
    /// <summary>
    /// List whose operations are synchronized on <see cref="Data"/>.
    /// </summary>
    public class SynList<T>
    {
        public SynList(int capacity) { Data = new List<T>(capacity); }

        /// <summary>The underlying list; lock it for compound access.</summary>
        public List<T> Data { get; }

        public int Count { get { lock (Data) return Data.Count; } }
        public T this[int index] { get { lock (Data) return Data[index]; } }

        public void Add(T item) { lock (Data) Data.Add(item); }
        public int AddAndGetIndex(T item)
        {
            lock (Data)
            {
                Data.Add(item);
                return Data.Count - 1;
            }
        }
        public void Insert(int index, T item) { lock (Data) Data.Insert(index, item); }
        public void Clear() { lock (Data) Data.Clear(); }

        /// <summary>Enumerates by index, so that items added meanwhile are reached too.</summary>
        public IEnumerable<T> GetIndexBasedEnumerable()
        {
            for (int i = 0; i < Count; i++)
                yield return this[i];
        }

        /// <summary>Index of the first item not below <paramref name="key"/>; <paramref name="compare"/> compares an item to the key.</summary>
        public SearchResult GetCeilIndex<K>(K key, Func<T, K, int> compare, ref int index)
        {
            lock (Data) return ListUtil.Search(Data.Count, i => compare(Data[i], key), true, ref index);
        }

        /// <summary>Index of the last item not above <paramref name="key"/>; <paramref name="compare"/> compares an item to the key.</summary>
        public SearchResult GetFloorIndex<K>(K key, Func<T, K, int> compare, ref int index)
        {
            lock (Data) return ListUtil.Search(Data.Count, i => compare(Data[i], key), false, ref index);
        }
    }
}
