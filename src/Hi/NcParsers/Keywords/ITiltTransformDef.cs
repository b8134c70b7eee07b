/*
 * Holds a tilt transform definition's term as one settable string.
 */
namespace Hi.NcParsers.Keywords;

public interface ITiltTransformDef
{
  string Term { get; set; }
}
