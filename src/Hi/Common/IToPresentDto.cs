namespace Hi.Common;

/// <summary>
/// Marks an object that is shown to the user through a presentation object.
/// </summary>
public interface IToPresentDto
{
}
