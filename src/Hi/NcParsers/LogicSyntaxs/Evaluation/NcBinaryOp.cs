namespace Hi.NcParsers.LogicSyntaxs.Evaluation
{
    /// <summary>
    /// 二項演算子の種類を表します
    /// </summary>
    public enum NcBinaryOp
    {
        /// <summary> 加算 </summary>
        Add,
        /// <summary> 減算 </summary>
        Subtract, 
        /// <summary> 乗算 </summary>
        Multiply,
        /// <summary> 除算 </summary>
        Divide,
        /// <summary> 剰余 </summary>
        Mod
    }
}
