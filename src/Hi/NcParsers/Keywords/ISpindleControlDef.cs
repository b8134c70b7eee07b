/*
 * Holds a spindle control direction as a SpindleDirection value.
 */
using DrameLio;

namespace Hi.NcParsers.Keywords;

public interface ISpindleControlDef
{
  SpindleDirection Direction { get; set; }
}
