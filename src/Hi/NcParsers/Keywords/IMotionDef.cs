/*
 * Declares settable mode and form strings plus a rapid flag.
 */
namespace Hi.NcParsers.Keywords;

public interface IMotionDef
{
    string? Mode { get; set; }
    string? Form { get; set; }
    bool IsRapid { get; set; }
}
