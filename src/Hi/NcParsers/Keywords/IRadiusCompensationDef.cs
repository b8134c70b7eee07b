/*
 * Describes radius compensation by side, term, offset id and radius in millimeters.
 */
namespace Hi.NcParsers.Keywords;

public interface IRadiusCompensationDef
{
  string Side { get; set; }

  string Term { get; set; }

  int OffsetId { get; set; }

  double Radius_mm { get; set; }
}
