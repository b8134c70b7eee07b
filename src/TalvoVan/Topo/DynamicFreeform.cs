using Hi.Common.XmlUtils;
using Hi.Geom;
using System.Xml.Linq;

namespace TalvoVan.Topo
{
	/// <summary>
	/// A matrix that follows the motion: it is set from outside while the machine moves.
	/// </summary>
	public class DynamicFreeform : LinkedTransformer, IDynamicTransformer
	{
		public static string XName => nameof(DynamicFreeform);

		public static void Reg(XFactory factory = null)
		{
			factory ??= XFactory.Default;
			factory.Generators.TryAdd(XName, (src, baseDirectory, relFile, progress, args) =>
			{
				mat4d_t mat = TransformerXml.GetMat4d(src, nameof(Mat));
				return new DynamicFreeform(mat, mat.GetInverse());
			});
		}

		private mat4d_t mat;
		private mat4d_t matInv;

		public mat4d_t Mat => mat;

		public DynamicFreeform(mat4d_t mat, mat4d_t matInv)
		{
			this.mat = mat;
			this.matInv = matInv;
		}

		/// <summary>
		/// Sets the matrix and its inverse; the branch that carries this transformer follows.
		/// </summary>
		public void SetMat(mat4d_t mat, mat4d_t matInv)
		{
			this.mat = mat;
			this.matInv = matInv;
			Changed();
		}

		public override mat4d_t GetMat() => mat;

		public override mat4d_t GetMatInv() => matInv;

		public override ITransformer Clone() => new DynamicFreeform(mat, matInv);

		public override XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
			=> new(XName, TransformerXml.Element(nameof(Mat), mat));
	}
}
