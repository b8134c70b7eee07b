namespace Hi.Parallels;

/// <summary>
/// Scoped locks of <see cref="ReaderWriterLockSlim"/>: dispose the result to leave the lock.
/// </summary>
public static class ReaderWriterLockUtil
{
    public static IDisposable ReadLock(this ReaderWriterLockSlim rwLock)
    {
        rwLock.EnterReadLock();
        return new Scope(rwLock.ExitReadLock);
    }

    sealed class Scope(Action exit) : IDisposable
    {
        int done;
        public void Dispose()
        {
            if (Interlocked.Exchange(ref done, 1) == 0)
                exit();
        }
    }
}
