/*
 * Lists plane flags G19, G18, G17, which take default values 0, 1, 2.
 */
namespace DrameLio.Args;

public enum OrthogonalPlaneFlag
{
  G19,
  G18,
  G17
}
