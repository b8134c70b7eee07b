using Hi.Geom;

namespace Hi.Milling.FluteContours
{
	/// <summary>
	/// A point of a cutting edge in polar coordinates of the cutter, with the radial angle of the rake face there.
	/// </summary>
	public class SpanContourPos4d
	{
		public Polar3d Polar { get; set; }

		/// <summary>Angle between the rake face and the radial direction at the point.</summary>
		public double RadialAngle_rad { get; set; }

		public SpanContourPos4d(Polar3d polar, double radialAngle_rad)
		{
			Polar = polar;
			RadialAngle_rad = radialAngle_rad;
		}
	}
}
