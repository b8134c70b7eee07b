/*
 * An identity transformer: its matrix and its inverse are both the identity, it holds no state, so
 * a clone is a new instance, and its XML is an empty element named after the class.
 */
using Hi.Common.XmlUtils;
using Hi.Geom;
using System.Xml.Linq;

namespace TalvoVan.Topo
{
	/// <summary>
	/// Identity transformer.
	/// </summary>
	public class NoTransform : LinkedTransformer, IStaticTransformer
	{
		public static string XName => nameof(NoTransform);

		public static void Reg(XFactory factory = null)
		{
			factory ??= XFactory.Default;
			// TryAdd keeps a generator that is already registered under this name, so calling Reg
			// more than once is harmless.
			factory.Generators.TryAdd(XName, (src, baseDirectory, relFile, progress, args) => new NoTransform());
		}

		public override mat4d_t GetMat() => mat4d_t.Idt;

		public override mat4d_t GetMatInv() => mat4d_t.Idt;

		public override ITransformer Clone() => new NoTransform();

		public override XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly) => new(XName);
	}
}
