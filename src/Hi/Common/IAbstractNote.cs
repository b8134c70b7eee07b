namespace Hi.Common;

/// <summary>
/// An object with a short generated description.
/// </summary>
public interface IAbstractNote
{
    string AbstractNote { get; }
}
