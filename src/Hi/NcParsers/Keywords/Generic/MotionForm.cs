/*
 * Lists motion form names as string constants whose values equal their own identifiers through
 * nameof, so McLinear holds "McLinear" and ClArc holds "ClArc".
 */
namespace Hi.NcParsers.Keywords.Generic;

public static class MotionForm
{
  public const string McLinear = nameof(McLinear);

  public const string McArc = nameof(McArc);

  public const string ClLinear = nameof(ClLinear);

  public const string ClArc = nameof(ClArc);

  public const string ClTeleport = nameof(ClTeleport);

  public const string McPolarLinear = nameof(McPolarLinear);

  public const string McPolarArc = nameof(McPolarArc);
}
