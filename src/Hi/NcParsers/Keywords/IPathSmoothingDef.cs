/*
 * Describes path smoothing as an enabled flag plus a term string.
 */
namespace Hi.NcParsers.Keywords;

public interface IPathSmoothingDef
{
  bool IsEnabled { get; set; }

  string Term { get; set; }
}
