namespace Hi.Common;

/// <summary>
/// Calls a function or action on a value in an expression chain.
/// </summary>
public static class InvokeUtil
{
    public static void SelfInvoke<T>(this T src, Action<T> action) => action(src);

    public static TResult SelfInvoke<T, TResult>(this T src, Func<T, TResult> func) => func(src);
}
