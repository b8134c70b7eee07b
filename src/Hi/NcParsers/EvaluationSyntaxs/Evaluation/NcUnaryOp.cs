/*
 * Two unary sign operators: Plus is 0 and Minus is 1.
 */
namespace Hi.NcParsers.EvaluationSyntaxs.Evaluation
{
    /// <summary>
    /// 一元运算符
    /// </summary>
    public enum NcUnaryOp
    {
        Plus = 0,
        Minus = 1
    }
}
