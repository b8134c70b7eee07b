/*
 * Holds a spindle orientation angle in degrees as a double.
 */
namespace Hi.NcParsers.Keywords;

public interface ISpindleOrientationDef
{
  double Angle_deg { get; set; }
}
