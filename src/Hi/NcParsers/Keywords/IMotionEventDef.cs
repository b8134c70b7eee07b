/*
 * Describes a motion event by form string, rapid flag, term and pose-stated flag.
 */
namespace Hi.NcParsers.Keywords;

public interface IMotionEventDef
{
  string Form { get; set; }

  bool IsRapid { get; set; }

  string Term { get; set; }

  bool PoseStated { get; set; }
}
