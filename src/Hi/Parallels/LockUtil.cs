namespace Hi.Parallels;

/// <summary>
/// Scoped monitor lock: dispose the result to leave it.
/// </summary>
public static class LockUtil
{
    public static IDisposable Lock(object obj)
    {
        Monitor.Enter(obj);
        return new Scope(obj);
    }

    sealed class Scope(object obj) : IDisposable
    {
        public void Dispose() => Monitor.Exit(obj);
    }
}
