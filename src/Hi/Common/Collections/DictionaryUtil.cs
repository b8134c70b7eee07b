namespace Hi.Common.Collections
{
    public static class DictionaryUtil
    {
        /// <summary>Gets the value of <paramref name="key"/>, removing the entry from <paramref name="src"/> if asked.</summary>
        public static bool Retrieve<K, V>(Dictionary<K, V> src, K key, out V value, bool removeFromSource)
            => removeFromSource ? src.Remove(key, out value) : src.TryGetValue(key, out value);
    }
}
