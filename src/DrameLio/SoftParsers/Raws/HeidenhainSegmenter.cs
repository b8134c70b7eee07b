/*
 * Groups source lines into segments. If the start line matches a split token, the segment grows
 * over following lines while each yields the same token text as the start line. Otherwise it is
 * the start line alone. The end node is exclusive, the node after the last line, or null at the
 * list end.
 */
using Hi.Common;
using Hi.Common.FileLines;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace DrameLio.SoftParsers.Raws
{
	public class HeidenhainSegmenter : ISegmenter
	{
		readonly List<string> SplitTokenList = new() { Reg.HeidenhainSegmenter.HeidenhainSegmenterSplitToken };
		readonly string Name_ = Reg.HeidenhainSegmenter.HeidenhainSegmenterName;
		public string Name => Name_;
		string GetToken(string line, string tokenBegin)
		{
			// Match.Value is an empty string when nothing matches, so a line without the token
			// yields "" rather than null.
			return Regex.Match(line, SoftNcUtil.RegexFlagPrefix + Regex.Escape(tokenBegin) + Reg.HeidenhainSegmenter.HeidenhainSegmenterToken1TokenOpReplace, RegexOptions.IgnoreCase).Value;
		}
		public void GetSegment(LinkedListNode<IndexedFileLine> srcNode, out LinkedListNode<IndexedFileLine> beginNode, out LinkedListNode<IndexedFileLine> endNode)
		{
			var srcLine = srcNode.Value.Line;
			// Each split token is escaped so its characters match literally, then all are joined
			// into one pattern.
			var regexToken = string.Join(Reg.HeidenhainSegmenter.HeidenhainSegmenterToken2TokenOpReplace, SplitTokenList.Select(Regex.Escape));
			var firstMatch = Regex.Match(srcLine, SoftNcUtil.RegexFlagPrefix + regexToken + Reg.HeidenhainSegmenter.HeidenhainSegmenterToken3TokenOpReplace, RegexOptions.IgnoreCase);
			if (firstMatch.Success)
			{
				beginNode = srcNode;
				// Starting with only the first line means a match on the final line still gives a
				// one-line segment.
				endNode = srcNode.Next;
				var token = firstMatch.Value;
				var srcToken = GetToken(srcLine, token);
				for (var dstNode = srcNode.Next; dstNode != null; dstNode = dstNode.Next)
				{
					var dstLine = dstNode.Value.Line;
					var dstToken = GetToken(dstLine, token);
					// Uses ordinal, case-sensitive string comparison even though matching ignores
					// case, so tokens differing only in case end the run.
					if (srcToken != dstToken)
					{
						break;
					}
					// For matching lines A, B, C followed by a differing D, the result is begin A
					// and end D.
					endNode = dstNode.Next;
				}
				return;
			}
			beginNode = srcNode;
			endNode = srcNode.Next;
			return;
		}
	}
}
