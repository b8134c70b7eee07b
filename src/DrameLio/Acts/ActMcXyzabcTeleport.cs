using App.Localization;
using Hi.Geom;
using DrameLio.Xyzabc;

namespace DrameLio.Acts;

/// <summary>
/// an act that jumps to a machine XYZABC position without a duration
/// </summary>
public class ActMcXyzabcTeleport : IAct
{
  public dvec3d_t McXyzabc { get; set; }
  public ActMcXyzabcTeleport() { }
  public ActMcXyzabcTeleport(dvec3d_t mcXyzabc)
  {
    McXyzabc = mcXyzabc;
  }

  #region ToString

  public override string ToString()
  {
    return $"{StringTable.Ve()}{StringTable.ga()}{McXyzabc}{StringTable.CachedText110()}";
  }
  #endregion ToString
}
