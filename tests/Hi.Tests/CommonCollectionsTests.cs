/*
 * Checks that a lazy linked list fed by a walk over another list sees changes made to that other
 * list's source while the walk is reading it. Both tests replace or prepend sources of layer 0 in
 * the middle of the walk.
 */
using Hi.Common.Collections;
using Xunit;

namespace Hi.Tests;

public class CommonCollectionsTests
{
    // A second layer walks the first node by node, as SoftNcRunner's syntax layers do,
    // and acts on layer 0's sources while it reads a node.
    private static IEnumerable<int> Walk(LazyLinkedListNode<int> start, Action<LazyLinkedListNode<int>> act)
    {
        // Next is read only after act has run, so a source that act replaces or prepends is
        // already in place when the walk moves on.
        for (var node = start; node != null; node = node.Next)
        {
            act(node);
            yield return node.Value;
        }
    }

    [Fact]
    public void ReplacedSourceFollowsTheNodeBeingRead()
    {
        var layer0 = new LazyLinkedList<int>(new[] { 1, 2, 3, 4 });
        var layer1 = new LazyLinkedList<int>();
        // While node 2 is being read, the remaining 3 and 4 are replaced by 10 and 11.
        layer1.AppendSource(Walk(layer0.First, n => { if (n.Value == 2) layer0.ReplaceSource(new[] { 10, 11 }); }));

        Assert.Equal(new[] { 1, 2, 10, 11 }, layer1.ToArray());
        // Walking back from the last node shows that the replaced items were never materialized in
        // layer 0.
        Assert.Equal(new[] { 1, 2, 10, 11 }, layer0.ExhaustedLast.EnumerateBack().Select(n => n.Value).Reverse());
        Assert.True(layer0.IsExhausted);
    }

    [Fact]
    public void PrependedSourceComesBeforeTheRestOfTheCaller()
    {
        var layer0 = new LazyLinkedList<int>(new[] { 1, 2, 3 });
        var layer1 = new LazyLinkedList<int>();
        layer1.AppendSource(Walk(layer0.First, n =>
        {
            if (n.Value == 2) layer0.PrependSource(new[] { 20, 21 });
            // 200 is prepended while 20 is being read, so it comes before 21 and 3.
            if (n.Value == 20) layer0.PrependSource(new[] { 200 });
        }));

        Assert.Equal(new[] { 1, 2, 20, 200, 21, 3 }, layer1.ToArray());
        // The three original items plus the three prepended ones give six.
        Assert.Equal(6, layer0.Count);
    }
}
