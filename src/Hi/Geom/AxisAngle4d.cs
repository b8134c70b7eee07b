/*
 * Stores a rotation axis and an angle in radians; ToString joins both with a semicolon.
 */
namespace Hi.Geom;

/// <summary>
/// 回転軸と回転角
/// </summary>
public class AxisAngle4d
{
	public vec3d_t Axis { get; set; }
	public double Angle_rad { get; set; }

	public AxisAngle4d(vec3d_t axis, double angle_rad) { Axis = axis; Angle_rad = angle_rad; }

	public override string ToString() => $"{Axis};{Angle_rad}";
}
