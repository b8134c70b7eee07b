namespace Hi.Common;

/// <summary>
/// Runs actions one after another in the background, loosely coupled to the caller: an action's
/// exception goes to the reporter and does not stop the ones after it.
/// </summary>
public sealed class LooseRunner : IDisposable
{
    private readonly Action<Exception>? reportException;
    private readonly TaskScheduler scheduler;
    private readonly object sync = new();
    private Task last = Task.CompletedTask;
    private bool disposed;

    public LooseRunner(Action<Exception>? reportException, TaskScheduler? scheduler)
    {
        this.reportException = reportException;
        this.scheduler = scheduler ?? TaskScheduler.Default;
    }

    /// <summary>Queues <paramref name="action"/> after the actions queued before.</summary>
    public void Run(Action action)
    {
        lock (sync)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            last = last.ContinueWith(_ =>
            {
                try { action(); }
                catch (Exception e) { reportException?.Invoke(e); }
            }, CancellationToken.None, TaskContinuationOptions.None, scheduler);
        }
    }

    /// <summary>Waits until the last queued action is done.</summary>
    public void WaitLastActionDone()
    {
        Task task;
        lock (sync) task = last;
        task.Wait();
    }

    public void Dispose()
    {
        lock (sync)
        {
            if (disposed) return;
            disposed = true;
        }
        WaitLastActionDone();
    }
}
