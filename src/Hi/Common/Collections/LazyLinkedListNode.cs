namespace Hi.Common.Collections
{
    /// <summary>
    /// Node of <see cref="LazyLinkedList{T}"/>.
    /// </summary>
    public class LazyLinkedListNode<T>
    {
        internal LazyLinkedListNode<T>? next;

        internal LazyLinkedListNode(LazyLinkedList<T> list, T value)
        {
            List = list;
            Value = value;
        }

        public T Value { get; }
        public LazyLinkedList<T>? List { get; internal set; }
        public LazyLinkedListNode<T>? Previous { get; internal set; }
        /// <summary>Next node; pulls the next item from the sources of the list when this is the last node.</summary>
        public LazyLinkedListNode<T>? Next
        {
            get
            {
                if (next == null && List != null && List.Last == this)
                    List.Pull();
                return next;
            }
        }

        /// <summary>This node and the nodes after it.</summary>
        public IEnumerable<LazyLinkedListNode<T>> Enumerate()
        {
            for (var node = this; node != null; node = node.Next)
                yield return node;
        }

        /// <summary>This node and the nodes before it, backward.</summary>
        public IEnumerable<LazyLinkedListNode<T>> EnumerateBack()
        {
            for (var node = this; node != null; node = node.Previous)
                yield return node;
        }
    }
}
