/*
 * Describes tool height compensation by offset in millimeters, term, offset id and modal offset
 * id.
 */
namespace Hi.NcParsers.Keywords;

public interface IToolHeightCompensationDef
{
  double Offset_mm { get; set; }

  string Term { get; set; }

  int OffsetId { get; set; }

  int ModalOffsetId { get; set; }
}
