namespace DrameLio.SoftParsers.Cmds
{
    /// <summary>
    /// CmdBlock<br/>
    /// ==========<br/>
    /// このクラスは、一塊となる <see cref="ICmd"/> 実装機能をカプセル化したクラスです。
    /// </summary>
    public class CmdBlock
    {
        public List<ICmd> CmdList => _cmdList;

        private readonly List<ICmd> _cmdList = new List<ICmd>();
        public CmdBlock() { }
    }
}
