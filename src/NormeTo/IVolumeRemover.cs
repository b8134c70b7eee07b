namespace NormeTo;

/// <summary>
/// Marks a part whose body removes workpiece material where it passes.
/// </summary>
public interface IVolumeRemover
{
}
