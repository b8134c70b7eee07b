/*
 * Holds a commanded cutter-location feedrate, stored in mm per second and also readable and
 * writable in mm per minute.
 */
using Hi.Geom;
using App.Localization;

namespace DrameLio.Acts;

public class ActFeedrate : IAct
{
    public double CommandedClFeedrate_mmds { get; set; } = 0;

    /// <summary>
    /// No field backs this property; setting it converts the value and overwrites
    /// CommandedClFeedrate_mmds, so the two views cannot disagree.
    /// </summary>
    public double CommandedClFeedrate_mmdmin
    {
        get => MathUtil.Convert_mmds_To_mmdmin(CommandedClFeedrate_mmds);
        set => CommandedClFeedrate_mmds = MathUtil.Convert_mmdmin_To_mmds(value);
    }

    #region 構築

    public ActFeedrate() { }

    /// <inheritdoc cref="ActFeedrate"/>
    public ActFeedrate(double commandedClFeedrate_mmds) => CommandedClFeedrate_mmds = commandedClFeedrate_mmds;

    #endregion

    #region text I/O



    /// <summary>
    /// The printed figure is the mm per minute value, not the stored mm per second one.
    /// </summary>
    public override string ToString() => $"{StringTable.VC()}{StringTable.ga()}{StringTable.Vc()}{StringTable.Ff()}{CommandedClFeedrate_mmdmin}{StringTable.CachedText110()}";
    #endregion
}
