namespace Hi.NcParsers.Syntaxs
{
    /// <summary>
    /// 表达式前缀解析器委托
    /// 输入当前位置的源码片段，判断是否能识别特定类型的表达式（如#变量、宏指令），并返回消耗的字符长度
    /// </summary>
    /// <param name="source">当前位置开始的源码片段</param>
    /// <param name="consumedLength">输出：消耗的字符长度（解析成功时有效）</param>
    /// <returns>是否成功匹配并解析出该类型的表达式及其长度</returns>
    public delegate bool ExpressionPrefixParser(string source, out int consumedLength);
}
