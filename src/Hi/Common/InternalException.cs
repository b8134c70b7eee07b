namespace Hi.Common;

/// <summary>
/// Thrown on a state that the code's own logic should never reach.
/// </summary>
public class InternalException : Exception
{
    public InternalException(string message) : base(message) { }
}
