namespace Hi.Common;

/// <summary>
/// An object that makes a deep copy of itself.
/// </summary>
public interface IDuplicate
{
    object Duplicate(params object[] res);
}
