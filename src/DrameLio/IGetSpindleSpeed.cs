namespace DrameLio;

/// <summary>
/// Gives the spindle speed of a step.
/// </summary>
public interface IGetSpindleSpeed
{
    double GetSpindleSpeed_radds();
}
