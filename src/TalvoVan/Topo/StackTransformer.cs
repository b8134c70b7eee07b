/*
 * Chains child transformers into one matrix and saves them as child XML elements. The constructor
 * attaches each child to this stack's link, so that a change in a child can reach the branch that
 * carries the stack. The inverse is not overridden, so it comes from inverting the whole product.
 */
using App.Motion;
using Hi.Common.XmlUtils;
using Hi.Geom;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace TalvoVan.Topo
{
	/// <summary>
	/// Transformers applied one after the other: a point of the arrow frame goes through the first one first.
	/// </summary>
	public class StackTransformer : LinkedTransformer
	{
		public static string XName => nameof(StackTransformer);

		public static void Reg(XFactory factory = null)
		{
			factory ??= XFactory.Default;
			factory.Generators.TryAdd(XName, (src, baseDirectory, relFile, progress, args) => new StackTransformer(
				src.Elements().Select(e => XFactory.Gen<ITransformer>(e, baseDirectory, progress)).ToArray()));
		}

		private readonly List<ITransformer> stack;

		public StackTransformer(params ITransformer[] transformers)
		{
			stack = [.. transformers];
			// A child is attached once, at construction; attaching it is what lets a child's
			// Changed call find the branch through this stack.
			foreach (ITransformer item in stack) TransformerLink.Attach(item, TransformerLink.LinkOf(this));
		}

		public List<ITransformer> GetStack() => stack;

		public override mat4d_t GetMat()
		{
			mat4d_t m = mat4d_t.Idt;
			// The product is Idt·t0·t1·…, so an empty stack gives the identity; with two
			// translations the offsets simply add.
			foreach (ITransformer item in stack) m *= item.GetMat();
			return m;
		}

		/// <summary>
		/// Each child is cloned too, so the copy shares no transformer with this stack.
		/// </summary>
		public override ITransformer Clone() => new StackTransformer(stack.Select(t => t.Clone()).ToArray());

		public override XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
			=> new(XName, stack.Select(t => t.MakeXmlSource(baseDirectory, relFile, exhibitionOnly)));
	}
}
