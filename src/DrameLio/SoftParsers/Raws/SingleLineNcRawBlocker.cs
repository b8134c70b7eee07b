using Hi.Common.FileLines;

namespace DrameLio.SoftParsers.Raws
{
    /// <summary>
    /// SingleLineNcRawBlocker<br/>
    /// ==========<br/>
    /// このクラスは基本的に<br/>「
    /// RawBlock は SourceLine と等しくなる<br/>
    /// 」という状態を実現するための実装となる<br/>
    /// <see cref="INcRawBlocker"/> の派生クラス
    /// </summary>
    public class SingleLineNcRawBlocker : INcRawBlocker
    {
        public string Name => _name;


        /// <summary>
        /// 取得処理<br/>
        /// このクラスでは単純に
        /// beginNode = srcNode<br/>
        /// endNode = srcNode.Next
        /// </summary>
        /// <param name="srcNode"></param>
        /// <param name="beginNode"></param>
        /// <param name="endNode"></param>
        public void GetBlock(LinkedListNode<IndexedFileLine> srcNode,
            out LinkedListNode<IndexedFileLine>? beginNode, out LinkedListNode<IndexedFileLine>? endNode)
        {
            beginNode = srcNode;
            endNode = srcNode.Next;
        }

        private readonly string _name = SoftNcUtil.SingleLineNCRawBlocker;
        public SingleLineNcRawBlocker() { }
    }
}
