/*
 * Pairs a displayee with the anchor whose frame it is drawn in. Both calls forward to the
 * displayee and do nothing when it is null; box growth also does nothing when it is not
 * IExpandToBox3d.
 */
using Hi.Disp;
using Hi.Geom;

namespace TalvoVan.Topo
{
	/// <summary>
	/// A displayee drawn in the frame of <see cref="Anchor"/>.
	/// </summary>
	public class AnchoredDisplayee : IAnchoredDisplayee, IExpandToBox3d
	{
		public AnchoredDisplayee(Anchor anchor, IDisplayee displayee)
		{
			Anchor = anchor;
			Displayee = displayee;
		}

		public Anchor Anchor { get; }

		public IDisplayee Displayee { get; }

		public Anchor GetAnchor() => Anchor;

		public void Display(Bind bind) => Displayee?.Display(bind);

		public void ExpandToBox3d(ref box3d_t dst) => (Displayee as IExpandToBox3d)?.ExpandToBox3d(ref dst);
	}
}
