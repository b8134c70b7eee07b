namespace Hi.Common.Messages;

/// <summary>A session message that carries a flag.</summary>
public class MessageFlag
{
    public object Flag { get; set; }
}
