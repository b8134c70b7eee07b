using App.Motion;
using App.Selection;
using Hi.Geom;
using System.Xml.Linq;

namespace TalvoVan.Topo
{
	/// <summary>
	/// Base of the transformers. Keeps the link to the <see cref="Branch"/> that carries the transformer,
	/// so that a change of the transformer reaches the native graph.
	/// </summary>
	public abstract class LinkedTransformer : ITransformer, IValueSource
	{
		private TransformerLink link;

		TransformerLink IValueSource.GetValue() => TransformerLink.GetOrCreate(ref link, this);

		/// <summary>
		/// Sends the transformer again to the branch that carries it, directly or through a stack.
		/// </summary>
		protected void Changed() => TransformerCodec.FindBranch(this)?.PushTransformer();

		public abstract mat4d_t GetMat();

		public virtual mat4d_t GetMatInv() => GetMat().GetInverse();

		public abstract ITransformer Clone();

		public abstract XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly);

		public override string ToString() => MakeXmlSource(null, null, true).ToString(SaveOptions.DisableFormatting);
	}
}
