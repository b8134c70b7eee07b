/*
 * Records a jump of the cutter location to a fixed position, with an optional duration for the
 * act.
 */
using System;
using Hi.Geom;
using Hi.Common;
using App.Localization;

namespace DrameLio.Acts;

public class ActClTeleport : IAct, IActDuration
{
    #region プロパティ

    public TimeSpan ActDuration { get; set; }

    public dvec3d_t Position { get; set; }

    #endregion

    #region 構築

    public ActClTeleport(dvec3d_t cl, TimeSpan? timeSpan = null)
    {
        Position = cl;

        // Omitting timeSpan, or passing null, gives TimeSpan.Zero, so the jump takes no time.
        ActDuration = timeSpan ?? TimeSpan.Zero;
    }

    #endregion

    #region text I/O

    public override string ToString() => $"{StringTable.aCz()}{StringTable.ga()}{Position}{StringTable.CachedText110()}";

    #endregion
}
