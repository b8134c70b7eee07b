/*
 * Pairs a spindle speed in rpm with a SpindleDirection value.
 */
using DrameLio;

namespace Hi.NcParsers.Keywords;

public interface ISpindleSpeedDef
{
  double SpindleSpeed_rpm { get; set; }

  SpindleDirection Direction { get; set; }
}
