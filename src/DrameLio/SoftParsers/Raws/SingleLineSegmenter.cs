/*
 * Makes every line its own segment, from the given node to the next one, exclusive, which is null
 * for the last line.
 */
using Hi.Common.FileLines;
using System.Collections.Generic;

namespace DrameLio.SoftParsers.Raws
{
	public class SingleLineSegmenter : ISegmenter
	{
		public string Name => Name_;
		readonly string Name_ = Reg.SingleLineSegmenter.SingleLineSegmenterName;
		public void GetSegment(LinkedListNode<IndexedFileLine> srcNode, out LinkedListNode<IndexedFileLine> beginNode, out LinkedListNode<IndexedFileLine> endNode)
		{
			beginNode = srcNode;
			endNode = srcNode.Next;
		}
	}
}
