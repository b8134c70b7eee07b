namespace DrameLio.Tracks;

/// <summary>
/// Plays a mission (a sequence of actions) on its own player thread, one action after another, and
/// can pause, resume and stop it. Actions of a mission may pause the player themselves
/// (<see cref="Pause"/>); the player then waits for <see cref="Resume"/> before the next action.
/// </summary>
public class PacePlayer : IDisposable
{
    private readonly object sync = new();
    private readonly ManualResetEventSlim resumed = new(true);
    private CancellationTokenSource cancellation = new();
    private Thread? playerThread;
    private bool isFinished = true;

    public PacePlayer()
    {
        Pause = () => resumed.Reset();
    }

    /// <summary>Canceled by <see cref="Stop"/>; a mission started after a stop gets a new token.</summary>
    public CancellationToken CancellationToken { get { lock (sync) return cancellation.Token; } }

    /// <summary>Pauses the player before its next action.</summary>
    public Action Pause { get; }

    public bool IsPaused => !resumed.IsSet;

    /// <summary>A mission is running or paused.</summary>
    public bool IsLocked { get { lock (sync) return playerThread != null; } }

    public bool IsOnPlayerThread { get { lock (sync) return playerThread == Thread.CurrentThread; } }

    /// <summary>Raised when a mission ends: true when it ran to its end, false when it was stopped or failed.</summary>
    public event Action<bool>? IsFinishedChangedEvent;

    public bool IsFinished { get { lock (sync) return isFinished; } }

    /// <summary>Time left between two actions.</summary>
    public TimeSpan Interval { get; set; } = TimeSpan.Zero;

    public void Resume() => resumed.Set();

    public void Stop()
    {
        lock (sync) cancellation.Cancel();
        resumed.Set();
    }

    /// <summary>Waits while the player is paused; false when it is stopped meanwhile.</summary>
    public bool WaitWhilePaused()
    {
        var token = CancellationToken;
        try
        {
            resumed.Wait(token);
            return true;
        }
        catch (OperationCanceledException)
        {
            return false;
        }
    }

    /// <summary>Starts <paramref name="mission"/> on the player thread; the task ends with the mission.</summary>
    public Task Play(IEnumerable<Action> mission)
    {
        var done = new TaskCompletionSource();
        var thread = new Thread(() => Run(mission, done)) { IsBackground = true, Name = nameof(PacePlayer) };
        lock (sync)
        {
            if (playerThread != null)
                throw new InvalidOperationException("The player is running a mission.");
            if (cancellation.IsCancellationRequested)
                cancellation = new CancellationTokenSource();
            playerThread = thread;
            isFinished = false;
        }
        resumed.Set();
        thread.Start();
        return done.Task;
    }

    private void Run(IEnumerable<Action> mission, TaskCompletionSource done)
    {
        bool completed = false;
        try
        {
            var token = CancellationToken;
            foreach (var action in mission)
            {
                action?.Invoke();
                if (Interval > TimeSpan.Zero)
                    token.WaitHandle.WaitOne(Interval);
                if (!WaitWhilePaused() || token.IsCancellationRequested)
                    break;
            }
            completed = !token.IsCancellationRequested;
            done.SetResult();
        }
        catch (Exception e)
        {
            done.SetException(e);
        }
        finally
        {
            lock (sync)
            {
                playerThread = null;
                isFinished = true;
            }
            IsFinishedChangedEvent?.Invoke(completed);
        }
    }

    public void Dispose()
    {
        Stop();
        resumed.Dispose();
        cancellation.Dispose();
    }
}
