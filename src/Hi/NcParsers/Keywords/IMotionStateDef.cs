/*
 * Holds a motion state definition's term as one settable string.
 */
namespace Hi.NcParsers.Keywords;

public interface IMotionStateDef
{
  string Term { get; set; }
}
