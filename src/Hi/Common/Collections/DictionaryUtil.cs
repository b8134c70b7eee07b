namespace Hi.Common.Collections
{
    public static class DictionaryUtil
    {
        /// <summary>Gets the value of <paramref name="key"/>, removing the entry from <paramref name="src"/> if asked.</summary>
        public static bool Retrieve<K, V>(Dictionary<K, V> src, K key, out V value, bool removeFromSource)
            => removeFromSource ? src.Remove(key, out value) : src.TryGetValue(key, out value);

        /// <summary>Gets the value of <paramref name="key"/>, adding a new one first when it is absent.</summary>
        public static V GetOrCreate<K, V>(this Dictionary<K, V> src, K key) where V : new()
        {
            if (!src.TryGetValue(key, out var value))
                src[key] = value = new V();
            return value;
        }
    }
}
