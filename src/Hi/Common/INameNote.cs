namespace Hi.Common;

/// <summary>
/// An object with a name and a note.
/// </summary>
public interface INameNote
{
    string Name { get; set; }
    string Note { get; set; }
}
