namespace Hi.Common.Collections
{
    /// <summary>
    /// The older name of the sequence wrappers, as <c>SequenceWrappers.SingleEnumerable</c>.
    /// </summary>
    public static class SequenceWrappers
    {
        public class SingleEnumerable<T>(T item) : Collections.SingleEnumerable<T>(item);
    }
}
