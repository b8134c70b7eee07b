namespace Hi.Common;

/// <summary>
/// The half-open index range [<see cref="begin"/>, <see cref="end"/>) of a list.
/// </summary>
public class IndexSegment
{
    public int begin, end;

    public IndexSegment(int begin, int end)
    {
        this.begin = begin;
        this.end = end;
    }

    public int Length => end - begin;

    public IEnumerable<int> Enumerate()
    {
        for (int i = begin; i < end; i++)
            yield return i;
    }

    /// <summary>
    /// The run of items from the first one at or after <paramref name="startIndex"/> whose key equals <paramref name="key"/>;
    /// a null key counts as <paramref name="nullKey"/>. Empty at <paramref name="startIndex"/> when there is none.
    /// </summary>
    public static IndexSegment GetIndexSegment<T, TKey>(IList<T> list, int startIndex, TKey key, Func<T, TKey> keyFunc, TKey nullKey)
    {
        var comparer = EqualityComparer<TKey>.Default;
        bool Hit(int i) => comparer.Equals(keyFunc(list[i]) ?? nullKey, key);
        int begin = startIndex;
        while (begin < list.Count && !Hit(begin))
            begin++;
        if (begin == list.Count)
            return new IndexSegment(startIndex, startIndex);
        int end = begin + 1;
        while (end < list.Count && Hit(end))
            end++;
        return new IndexSegment(begin, end);
    }

    public override string ToString() => $"[{begin}, {end})";
}
