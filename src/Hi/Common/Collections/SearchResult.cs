namespace Hi.Common.Collections
{
    /// <summary>
    /// Outcome of a ceil/floor search in a sorted list.
    /// </summary>
    public enum SearchResult
    {
        /// <summary>An item with the key itself was found.</summary>
        Exact,
        /// <summary>The nearest item on the requested side was found.</summary>
        Approx,
        /// <summary>Every item is above the key; no floor.</summary>
        LackOfLeftValue,
        /// <summary>Every item is below the key; no ceil.</summary>
        LackOfRightValue,
    }
}
