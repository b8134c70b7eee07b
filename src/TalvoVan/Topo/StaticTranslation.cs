/*
 * Moves points by a fixed offset in mm. The setter of Trans calls Changed, which sends the
 * transformer again to the branch that carries it. The inverse is the translation by the negated
 * offset.
 */
using Hi.Common.XmlUtils;
using Hi.Geom;
using System.Xml.Linq;

namespace TalvoVan.Topo
{
	/// <summary>
	/// Constant translation.
	/// </summary>
	public class StaticTranslation : LinkedTransformer, IStaticTransformer
	{
		public static string XName => nameof(StaticTranslation);

		public static void Reg(XFactory factory = null)
		{
			factory ??= XFactory.Default;
			// A missing Trans element loads as the zero vector, which gives the identity matrix.
			factory.Generators.TryAdd(XName, (src, baseDirectory, relFile, progress, args) => new StaticTranslation(TransformerXml.GetVec3d(src, nameof(Trans))));
		}

		private vec3d_t trans;

		/// <summary>
		/// Translation in mm.
		/// </summary>
		public vec3d_t Trans
		{
			get => trans;
			// A new value reaches the native branch only through Changed.
			set { trans = value; Changed(); }
		}

		public StaticTranslation() { }

		public StaticTranslation(double x, double y, double z) : this(new vec3d_t(x, y, z)) { }

		public StaticTranslation(vec3d_t trans) { this.trans = trans; }

		public override mat4d_t GetMat() => new(trans);

		/// <summary>
		/// For example, a Trans of (5,0,−2) inverts to (−5,0,2).
		/// </summary>
		public override mat4d_t GetMatInv() => new(-trans);

		public override ITransformer Clone() => new StaticTranslation(trans);

		public override XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
			=> new(XName, TransformerXml.Element(nameof(Trans), trans));
	}
}
