/*
 * Records a coolant mode change, with a bool shortcut for switching flood coolant on or off.
 */
using App.Localization;

namespace DrameLio.Acts;

public class ActCooling : IAct
{
    public CoolantMode Mode { get; set; }

    #region 構築

    public ActCooling(bool isOn)
    {
        Mode = isOn ? CoolantMode.KeepOnFlood : CoolantMode.KeepOffFlood;
    }

    public ActCooling(CoolantMode mode)
    {
        Mode = mode;
    }

    #endregion

    /// <summary>
    /// Only the two flood-on modes count as on; any other mode, KeepOffFlood included, reads as
    /// off.
    /// </summary>
    public bool IsOn => Mode == CoolantMode.KeepOnFlood || Mode == CoolantMode.TemporaryOnFlood;

    public override string ToString() => $"{StringTable.VB()}{StringTable.ga()}{StringTable.CachedString842()}{StringTable.Ff()}{Mode}{StringTable.CachedText110()}";
}
