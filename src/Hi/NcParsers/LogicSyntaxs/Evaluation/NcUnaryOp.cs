namespace Hi.NcParsers.LogicSyntaxs.Evaluation
{
    /// <summary>
    /// 単項演算子の種類を表します。
    /// </summary>
    public enum NcUnaryOp
    {
        /// <summary> プラス </summary>
        Plus,
        /// <summary> マイナス </summary>
        Minus,
    }
}
