/*
 * Marks a hidden-state change as a skip act with no data of its own.
 */
using App.Localization;

namespace DrameLio.Acts;

public class ActHiddenStateChanged : IActSkip
{
    public ActHiddenStateChanged() { }

    #region text I/O

    public override string ToString() => StringTable.acC();

    #endregion
}
