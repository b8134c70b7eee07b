using DrameLio.SoftParsers.Cmds;

namespace DrameLio.SoftParsers.CmdBlocks
{
    /// <summary>
    /// ICmdBlockBuilder インターフェース<br/>
    /// ==========<br/>
    /// このクラスは、<see cref="BlockEntry"/> を巡回して<br/>
    /// 戻り値とそれ以外で判断し、命令を構築するクラスです。<br/>
    /// <see cref="CmdParser"/> では一塊ごとに<br/>
    /// それをビルダーに渡す役目となる。
    /// </summary>
    public interface ICmdBlockBuilder
    {
        string Name { get; }
        void Build(LinkedListNode<BlockEntry> blockEntryNode);
    }
}
