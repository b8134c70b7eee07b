/*
 * Holds a cylindrical coordinate: a radius, an angle in radians and a height Z.
 */
namespace Hi.Geom;

/// <summary>
/// 円柱座標の点
/// </summary>
public struct Polar3d
{
	public double R;
	public double Angle_rad;
	public double Z;

	public Polar3d(double r, double angle_rad, double z) { R = r; Angle_rad = angle_rad; Z = z; }
}
