/*
 * Wraps one captured item as a read-only list of count one.
 */
using System.Collections;

namespace Hi.Common.Collections
{
    /// <summary>
    /// Sequence of one item.
    /// </summary>
    public class SingleEnumerable<T>(T item) : IReadOnlyList<T>
    {
        /// <summary>
        /// Index 0 gives the item; any other index throws.
        /// </summary>
        public T this[int index] => index == 0 ? item : throw new ArgumentOutOfRangeException(nameof(index));
        public int Count => 1;
        public IEnumerator<T> GetEnumerator()
        {
            yield return item;
        }
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
