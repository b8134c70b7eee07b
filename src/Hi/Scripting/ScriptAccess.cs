namespace Hi.Scripting;

/// <summary>
/// 提交给编译器的代码访问权限
/// </summary>
public enum ScriptAccess
{
    /// <summary>
    /// 全功能模式
    /// </summary>
    Full = 0,

    /// <summary>
    /// 一般模式:禁止修改和创建
    /// </summary>
    Normal,

    /// <summary>
    /// 禁用
    /// </summary>
    Off,
}
