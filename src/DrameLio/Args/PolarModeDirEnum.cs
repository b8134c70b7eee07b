/*
 * Lists polar mode directions XC, YA, ZB, which take default values 0, 1, 2.
 */
namespace DrameLio.Args;

public enum PolarModeDirEnum
{
  XC,
  YA,
  ZB
}
