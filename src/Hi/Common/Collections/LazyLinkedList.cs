using System.Collections;

namespace Hi.Common.Collections
{
    /// <summary>
    /// Linked list filled lazily from a chain of source sequences.
    /// The chain can be appended, prepended or replaced while the list is consumed.
    /// </summary>
    public class LazyLinkedList<T> : IEnumerable<T>, IDisposable
    {
        private readonly LinkedList<IEnumerator<T>> sources = new();
        private readonly List<IEnumerator<T>> dropped = new();
        private LazyLinkedListNode<T>? first;
        private bool pulling;

        public LazyLinkedList() { }
        public LazyLinkedList(IEnumerable<T> source) { AppendSource(source); }

        /// <summary>First node; pulls the first item from the sources if the list is empty.</summary>
        public LazyLinkedListNode<T>? First => first ?? (Pull() ? first : null);
        /// <summary>Last node pulled so far.</summary>
        public LazyLinkedListNode<T>? Last { get; private set; }
        /// <summary>Number of nodes pulled so far.</summary>
        public int Count { get; private set; }
        /// <summary>True if no source is pending.</summary>
        public bool IsExhausted => sources.Count == 0;
        /// <summary>Pulls every pending item and returns the last node.</summary>
        public LazyLinkedListNode<T>? ExhaustedLast
        {
            get
            {
                while (Pull()) ;
                return Last;
            }
        }

        public LazyLinkedListNode<T> AddLast(T value)
        {
            var node = new LazyLinkedListNode<T>(this, value) { Previous = Last };
            if (Last == null) first = node;
            else Last.next = node;
            Last = node;
            Count++;
            return node;
        }

        /// <summary>Adds a source after the pending ones.</summary>
        public void AppendSource(IEnumerable<T> source) => sources.AddLast(source.GetEnumerator());
        /// <summary>Adds a source before the pending ones; its items come next.</summary>
        public void PrependSource(IEnumerable<T> source) => sources.AddFirst(source.GetEnumerator());
        /// <summary>Drops the pending sources; the given one follows the nodes pulled so far.</summary>
        public void ReplaceSource(IEnumerable<T> source)
        {
            DropSources();
            AppendSource(source);
        }

        /// <summary>Removes the nodes after <paramref name="node"/>.</summary>
        public void TruncateAfter(LazyLinkedListNode<T> node)
        {
            for (var n = node.next; n != null; n = n.next)
            {
                n.List = null;
                Count--;
            }
            node.next = null;
            Last = node;
        }

        internal bool Pull()
        {
            if (pulling) return false;
            pulling = true;
            try
            {
                while (sources.First != null)
                {
                    var source = sources.First.Value;
                    if (source.MoveNext())
                    {
                        AddLast(source.Current);
                        return true;
                    }
                    if (sources.First?.Value == source)
                    {
                        sources.RemoveFirst();
                        source.Dispose();
                    }
                }
                return false;
            }
            finally
            {
                pulling = false;
                foreach (var source in dropped) source.Dispose();
                dropped.Clear();
            }
        }

        private void DropSources()
        {
            foreach (var source in sources)
            {
                if (pulling) dropped.Add(source);
                else source.Dispose();
            }
            sources.Clear();
        }

        public IEnumerator<T> GetEnumerator()
        {
            for (var node = First; node != null; node = node.Next)
                yield return node.Value;
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public void Dispose() => DropSources();
    }
}
