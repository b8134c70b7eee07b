namespace Hi.Common;

/// <summary>
/// An object that writes itself in binary form.
/// </summary>
public interface IWriteBin
{
    void WriteBin(BinaryWriter writer);
}
