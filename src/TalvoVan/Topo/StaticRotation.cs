/*
 * Rotates by a fixed angle about an axis through a pivot point. The three values can still be
 * changed: each setter calls Changed, which sends the transformer again to the branch that carries
 * it. The matrix is built fresh from the fields on each call.
 */
using Hi.Common.XmlUtils;
using Hi.Geom;
using System.Xml.Linq;

namespace TalvoVan.Topo
{
	/// <summary>
	/// Constant rotation about an axis through a pivot.
	/// </summary>
	public class StaticRotation : LinkedTransformer, IStaticTransformer
	{
		public static string XName => nameof(StaticRotation);

		public static void Reg(XFactory factory = null)
		{
			factory ??= XFactory.Default;
			// A missing Axis or Pivot element loads as the zero vector, and a missing Angle_rad
			// element loads as 0.
			factory.Generators.TryAdd(XName, (src, baseDirectory, relFile, progress, args) => new StaticRotation(
				TransformerXml.GetVec3d(src, nameof(Axis)), TransformerXml.GetDouble(src, nameof(Angle_rad)), TransformerXml.GetVec3d(src, nameof(Pivot))));
		}

		private vec3d_t axis;
		private double angle_rad;
		private vec3d_t pivot;

		public vec3d_t Axis { get => axis; set { axis = value; Changed(); } }

		public double Angle_rad { get => angle_rad; set { angle_rad = value; Changed(); } }

		public vec3d_t Pivot { get => pivot; set { pivot = value; Changed(); } }

		public StaticRotation(vec3d_t axis, double angle_rad, vec3d_t pivot)
		{
			// The fields are set directly, so building the object does not call Changed.
			this.axis = axis;
			this.angle_rad = angle_rad;
			this.pivot = pivot;
		}

		public override mat4d_t GetMat() => new(axis, angle_rad, pivot);

		/// <summary>
		/// The inverse is the same rotation with the angle negated, for example 0.5 rad becomes
		/// −0.5 rad about the same axis and pivot, so no matrix has to be inverted.
		/// </summary>
		public override mat4d_t GetMatInv() => new(axis, -angle_rad, pivot);

		public override ITransformer Clone() => new StaticRotation(axis, angle_rad, pivot);

		public override XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
			=> new(XName, TransformerXml.Element(nameof(Axis), axis), new XElement(nameof(Angle_rad), angle_rad), TransformerXml.Element(nameof(Pivot), pivot));
	}
}
