/*
 * Represents a pause of a given length; the duration starts at zero, so the parameterless form
 * adds no time.
 */
using System;
using Hi.Common;
using App.Localization;

namespace DrameLio.Acts;

public class ActDelay : IActDuration, IAct
{
    #region プロパティ

    public TimeSpan ActDuration { get; set; } = TimeSpan.Zero;

    #endregion

    #region 構築

    public ActDelay() { }

    /// <param name="delay">遅延時間</param>
    public ActDelay(TimeSpan delay)
    {
        ActDuration = delay;
    }

    #endregion

    #region text I/O

    public override string ToString() => $"{StringTable.acb()}{StringTable.ga()}{ActDuration}{StringTable.CachedText110()}";

    #endregion
}
