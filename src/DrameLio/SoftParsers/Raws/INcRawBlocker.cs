using Hi.Common.FileLines;

namespace DrameLio.SoftParsers.Raws
{
    /// <summary>
    /// INcRawBlocker
    /// ==========<br/>
    /// 生ファイルでの C.F.C.L. ベース処理の<br/>
    /// 開始ラインから、どこまでを一塊にするかの<br/>
    /// チェック機構を実装させるインターフェース
    /// </summary>
    public interface INcRawBlocker
    {
        string Name { get; }
        void GetBlock(LinkedListNode<IndexedFileLine> srcNode,
            out LinkedListNode<IndexedFileLine> beginNode, out LinkedListNode<IndexedFileLine> endNode);
    }
}
