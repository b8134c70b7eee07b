using Hi.Common.Collections;
using Hi.NcParsers.Syntaxs;

namespace Hi.NcParsers;

/// <summary>
/// 记录语义解析推进到的节点，供中断后截断各层的剩余来源。
/// </summary>
public class ActLineTracker
{
    /// <summary>最后一个开始解析语义的节点。</summary>
    public LazyLinkedListNode<SyntaxPiece> CurrentNode { get; set; }

    /// <summary>语义解析是否已走完全部节点。</summary>
    public bool IsComplete { get; set; }
}
