/*
 * Marks an intentional skip as a skip act with no data of its own.
 */
using App.Localization;

namespace DrameLio.Acts;

public class ActIntentionalSkip : IActSkip
{
    public ActIntentionalSkip() { }

    #region text I/O

    public override string ToString() => StringTable.acc();

    #endregion
}
