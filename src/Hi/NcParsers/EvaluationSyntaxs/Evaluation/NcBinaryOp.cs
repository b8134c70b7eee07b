/*
 * Arithmetic, comparison and logical binary operators, each with a fixed explicit value from 0 to
 * 13.
 */
namespace Hi.NcParsers.EvaluationSyntaxs.Evaluation
{
    /// <summary>
    /// 二元运算符
    /// </summary>
    public enum NcBinaryOp
    {
        Add = 0,
        Subtract = 1,
        Multiply = 2,
        Divide = 3,
        Mod = 4,
        Eq = 5,
        Ne = 6,
        Gt = 7,
        Ge = 8,
        Lt = 9,
        Le = 10,
        And = 11,
        Or = 12,
        Xor = 13
    }
}
