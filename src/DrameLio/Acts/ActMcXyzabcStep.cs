using App.Localization;
using Hi.Geom;
using DrameLio.Xyzabc;

namespace DrameLio.Acts;

/// <summary>
/// an act of machining that moves to a machine XYZABC position within a duration
/// </summary>
public class ActMcXyzabcStep : IActMachineStep
{
  public dvec3d_t McXyzabc { get; set; }
  public TimeSpan ActDuration { get; set; }
  public ActMcXyzabcStep() { }
  public ActMcXyzabcStep(dvec3d_t mcXyzabc, TimeSpan actDuration)
  {
    McXyzabc = mcXyzabc;
    ActDuration = actDuration;
  }

  #region ToString

  public override string ToString()
  {
    return $"{StringTable.acG()}{StringTable.ga()}{McXyzabc}{StringTable.CachedText110()}";
  }
  #endregion ToString
}
