/*
 * Holds a fixed matrix and its inverse, both computed or given once and never changed afterwards,
 * so GetMatInv skips the general inversion. Only the matrix is written to XML; on load, the
 * inverse is computed again from it.
 */
using Hi.Common.XmlUtils;
using Hi.Geom;
using System.Xml.Linq;

namespace TalvoVan.Topo
{
	/// <summary>
	/// Constant matrix.
	/// </summary>
	public class StaticFreeform : LinkedTransformer, IStaticTransformer
	{
		public static string XName => nameof(StaticFreeform);

		public static void Reg(XFactory factory = null)
		{
			factory ??= XFactory.Default;
			// A missing Mat element loads as the identity (see TransformerXml.GetMat4d).
			factory.Generators.TryAdd(XName, (src, baseDirectory, relFile, progress, args) => new StaticFreeform(TransformerXml.GetMat4d(src, nameof(Mat))));
		}

		private readonly mat4d_t mat;
		private readonly mat4d_t matInv;

		public mat4d_t Mat => mat;

		public StaticFreeform() : this(mat4d_t.Idt, mat4d_t.Idt) { }

		public StaticFreeform(mat4d_t mat) : this(mat, mat.GetInverse()) { }

		/// <summary>
		/// The pair is taken as given; nothing checks that matInv really inverts mat.
		/// </summary>
		public StaticFreeform(mat4d_t mat, mat4d_t matInv)
		{
			this.mat = mat;
			this.matInv = matInv;
		}

		public override mat4d_t GetMat() => mat;

		/// <summary>
		/// Returns the stored inverse; it does not call GetInverse.
		/// </summary>
		public override mat4d_t GetMatInv() => matInv;

		public override ITransformer Clone() => new StaticFreeform(mat, matInv);

		public override XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
			=> new(XName, TransformerXml.Element(nameof(Mat), mat));
	}
}
