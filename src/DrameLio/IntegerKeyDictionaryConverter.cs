using System.Collections.Generic;
using System.Linq;

namespace DrameLio
{
    /// <summary>
    /// Swaps the names of a string-keyed dictionary for integer keys, numbered in the order the names are met, and back.
    /// </summary>
    public class IntegerKeyDictionaryConverter<T>
    {
        private readonly List<string> names = new();
        private readonly Dictionary<string, int> keys = new();

        /// <summary>Integer key of <paramref name="name"/>; a new name gets the next number.</summary>
        public int GetIntegerKey(string name)
        {
            if (!keys.TryGetValue(name, out int key))
            {
                key = names.Count;
                names.Add(name);
                keys[name] = key;
            }
            return key;
        }

        /// <summary>The dictionary by names again.</summary>
        public Dictionary<string, T> GetRestoredDictionary(Dictionary<int, T> src)
            => src.ToDictionary(p => names[p.Key], p => p.Value);
    }
}
