/*
 * Names dotted G-code words as string constants; p stands for the dot, so G43p4 is "G43.4".
 */
namespace Hi.NcParsers.Keywords.Fanuc;

public static class FanucKeywords
{
  public const string G43p4 = "G43.4";

  public const string G54p1 = "G54.1";

  public const string G12p1 = "G12.1";

  public const string G13p1 = "G13.1";
}
