namespace Hi.Common;

/// <summary>
/// Exception handling of tasks.
/// </summary>
public static class ExceptionUtil
{
    /// <summary>
    /// When <paramref name="task"/> faults, hands each of its exceptions to <paramref name="onException"/>,
    /// except those of type <typeparamref name="TExpected"/> (e.g. a cancellation).
    /// </summary>
    public static Task CatchExceptions<TExpected>(Task task, Action<Exception> onException) where TExpected : Exception
        => task.ContinueWith(t =>
        {
            foreach (var e in t.Exception!.Flatten().InnerExceptions)
                if (e is not TExpected)
                    onException(e);
        }, TaskContinuationOptions.OnlyOnFaulted);
}
