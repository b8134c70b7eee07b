/*
 * Exposes read-only arc data: center object, IsCcw flag, extra circle count, IJK mode and center
 * source.
 */
namespace Hi.NcParsers.Keywords;

public interface IArcMotionDef
{
  object ArcCenter { get; }

  bool IsCcw { get; }

  int AdditionalCircleNum { get; }

  bool IsIjkAbsolute { get; }

  string CenterSource { get; }
}
