namespace DrameLio;

/// <summary>
/// Gives the feedrate of a step.
/// </summary>
public interface IGetFeedrate
{
    double GetFeedrate_mmds();
}
