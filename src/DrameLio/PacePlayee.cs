using DrameLio.Tracks;

namespace DrameLio;

/// <summary>
/// The paced side of a play that runs on the caller's thread: after each action it waits while its
/// player is paused, then lets the player's interval pass.
/// </summary>
public class PacePlayee(PacePlayer player)
{
    public PacePlayer Player { get; } = player;

    public void Pace()
    {
        if (Player.WaitWhilePaused() && Player.Interval > TimeSpan.Zero)
            Player.CancellationToken.WaitHandle.WaitOne(Player.Interval);
    }
}
