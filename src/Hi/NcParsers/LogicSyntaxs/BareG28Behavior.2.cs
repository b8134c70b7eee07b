/*
 * Offers two behaviors; the enum's default value, zero, is Alarm.
 */
namespace Hi.NcParsers.LogicSyntaxs;

public enum BareG28Behavior
{
    Alarm,
    AllAxesHome,
}
