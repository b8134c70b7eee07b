/*
 * Resolves a variable from its key alone to a nullable double, without program context.
 */
namespace Hi.NcParsers.EvaluationSyntaxs.Evaluation
{
    /// <summary>
    /// 求值期的变量解析器。返回 null 意味"无法解析"。
    /// </summary>
    public interface IVariableLookup
    {
        double? Get(string key);
    }
}
