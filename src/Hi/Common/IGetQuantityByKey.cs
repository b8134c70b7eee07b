namespace Hi.Common;

/// <summary>
/// An object whose quantities are read by key.
/// </summary>
public interface IGetQuantityByKey
{
    double GetQuantityByKey(string key);
}
