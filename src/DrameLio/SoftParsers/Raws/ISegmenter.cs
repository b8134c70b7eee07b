/*
 * A named segmenter that, from a node in a linked list of indexed file lines, returns a begin node
 * and an end node.
 */
using Hi.Common.FileLines;
using Hi.Common.Graphs;
using System.Collections.Generic;

namespace DrameLio.SoftParsers.Raws
{
    public interface ISegmenter
    {
        string Name { get; }

        void GetSegment(LinkedListNode<IndexedFileLine> srcNode, out LinkedListNode<IndexedFileLine> beginNode, out LinkedListNode<IndexedFileLine> endNode);
    }
}
