namespace Hi.Common.Messages;

/// <summary>
/// A message that reports the progress of a running job.
/// </summary>
public interface IProgressMessage : IMessage
{
}
