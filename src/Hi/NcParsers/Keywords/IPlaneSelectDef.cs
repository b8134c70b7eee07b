/*
 * Pairs a plane-select term string with a plane string.
 */
namespace Hi.NcParsers.Keywords;

public interface IPlaneSelectDef
{
  string Term { get; set; }

  string Plane { get; set; }
}
