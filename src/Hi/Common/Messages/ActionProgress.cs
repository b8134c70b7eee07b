namespace Hi.Common.Messages;

/// <summary>
/// An <see cref="IProgress{T}"/> that calls an action synchronously on each report.
/// </summary>
public class ActionProgress<T>(Action<T> action) : IProgress<T>
{
    public void Report(T value) => action(value);
}
