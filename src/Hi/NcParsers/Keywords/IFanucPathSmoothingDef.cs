/*
 * Extends IPathSmoothingDef with an integer level that may be null.
 */
namespace Hi.NcParsers.Keywords;

public interface IFanucPathSmoothingDef : IPathSmoothingDef
{
  int? Level { get; set; }
}
