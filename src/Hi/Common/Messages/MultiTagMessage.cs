namespace Hi.Common.Messages;

/// <summary>
/// A message with a set of tags.
/// </summary>
public class MultiTagMessage
{
    public object Message { get; set; }
    public HashSet<string> Tags { get; set; } = new();

    public override string ToString() => $"[{string.Join(",", Tags)}] {Message}";
}
