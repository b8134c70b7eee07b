using Hi.Common.XmlUtils;
using Hi.Geom;
using System.Xml.Linq;

namespace TalvoVan.Topo
{
	/// <summary>
	/// Linear axis: translation along <see cref="Axis"/> by the step <see cref="Len"/> (mm).
	/// </summary>
	public class DynamicTranslation : LinkedTransformer, IDynamicRegular
	{
		public static string XName => nameof(DynamicTranslation);

		public static void Reg(XFactory factory = null)
		{
			factory ??= XFactory.Default;
			factory.Generators.TryAdd(XName, (src, baseDirectory, relFile, progress, args) => new DynamicTranslation(
				TransformerXml.GetVec3d(src, nameof(Axis)), TransformerXml.GetDouble(src, nameof(Len))));
		}

		private vec3d_t axis;
		private double len;

		public vec3d_t Axis => axis;

		/// <summary>
		/// Travel along <see cref="Axis"/> in mm.
		/// </summary>
		public double Len => len;

		public double Step
		{
			get => len;
			set { len = value; Changed(); }
		}

		public DynamicTranslation(vec3d_t axis, double len = 0)
		{
			this.axis = axis;
			this.len = len;
		}

		/// <summary>
		/// Takes the axis and the step of <paramref name="src"/>.
		/// </summary>
		public void Set(DynamicTranslation src)
		{
			axis = src.axis;
			len = src.len;
			Changed();
		}

		/// <summary>
		/// Sets the step on this object only; the caller has set it on the branch.
		/// </summary>
		public void ApplyStep(double step) => len = step;

		public override mat4d_t GetMat() => new(axis * len);

		public override mat4d_t GetMatInv() => new(axis * -len);

		public override ITransformer Clone() => new DynamicTranslation(axis, len);

		public override XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
			=> new(XName, TransformerXml.Element(nameof(Axis), axis), new XElement(nameof(Len), len));
	}
}
