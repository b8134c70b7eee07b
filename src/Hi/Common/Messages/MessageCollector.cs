namespace Hi.Common.Messages;

/// <summary>
/// Keeps the reported messages in order.
/// </summary>
public class MessageCollector : IProgress<IMessage>
{
    readonly List<IMessage> messages = new();

    public IReadOnlyList<IMessage> Messages => messages;

    public void Report(IMessage value)
    {
        lock (messages)
            messages.Add(value);
    }
}
