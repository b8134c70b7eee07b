using Hi.Common.XmlUtils;
using Hi.Geom;
using System.Xml.Linq;

namespace TalvoVan.Topo
{
	/// <summary>
	/// Rotary axis: rotation by the step <see cref="Angle_rad"/> about <see cref="Axis"/> through <see cref="Pivot"/>.
	/// </summary>
	public class DynamicRotation : LinkedTransformer, IDynamicRotation
	{
		public static string XName => nameof(DynamicRotation);

		public static void Reg(XFactory factory = null)
		{
			factory ??= XFactory.Default;
			factory.Generators.TryAdd(XName, (src, baseDirectory, relFile, progress, args) => new DynamicRotation(
				TransformerXml.GetVec3d(src, nameof(Axis)), TransformerXml.GetDouble(src, nameof(Angle_rad)), TransformerXml.GetVec3d(src, nameof(Pivot))));
		}

		private vec3d_t axis;
		private double angle_rad;
		private vec3d_t pivot;

		public vec3d_t Axis { get => axis; set { axis = value; Changed(); } }

		public vec3d_t Pivot { get => pivot; set { pivot = value; Changed(); } }

		public double Angle_rad { get => angle_rad; set { angle_rad = value; Changed(); } }

		public double Step { get => Angle_rad; set => Angle_rad = value; }

		public DynamicRotation(vec3d_t axis, double angle_rad = 0, vec3d_t pivot = default)
		{
			this.axis = axis;
			this.angle_rad = angle_rad;
			this.pivot = pivot;
		}

		/// <summary>
		/// Takes the axis, the pivot and the step of <paramref name="src"/>.
		/// </summary>
		public void Set(DynamicRotation src)
		{
			axis = src.axis;
			pivot = src.pivot;
			angle_rad = src.angle_rad;
			Changed();
		}

		/// <summary>
		/// Sets the step on this object only; the caller has set it on the branch.
		/// </summary>
		public void ApplyStep(double step_rad) => angle_rad = step_rad;

		public override mat4d_t GetMat() => new(axis, angle_rad, pivot);

		public override mat4d_t GetMatInv() => new(axis, -angle_rad, pivot);

		public override ITransformer Clone() => new DynamicRotation(axis, angle_rad, pivot);

		public override XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
			=> new(XName, TransformerXml.Element(nameof(Axis), axis), new XElement(nameof(Angle_rad), angle_rad), TransformerXml.Element(nameof(Pivot), pivot));
	}
}
