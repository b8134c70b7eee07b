/*
 * Wraps an array as a read-only list without copying it, so later writes to that array show
 * through the indexer and enumerator.
 */
using System.Collections;

namespace Hi
{
    /// <summary>
    /// Read-only list over an array.
    /// </summary>
    public class ArraySequence<T>(T[] array) : IReadOnlyList<T>
    {
        public T this[int index] => array[index];
        public int Count => array.Length;
        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)array).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => array.GetEnumerator();
    }
}
