namespace Hi.Common;

/// <summary>
/// An object that recomputes its derived state from its content.
/// </summary>
public interface IUpdateByContent
{
    void UpdateByContent();
}
